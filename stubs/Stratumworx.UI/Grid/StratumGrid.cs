// Stands in for Stratumworx.UI.Grid: the grid of rows, on a DataGridView.
using System.Collections;
using System.ComponentModel;
using System.Data;
using System.Drawing;
using System.Windows.Forms;

namespace Stratumworx.UI.Grid;

public enum GridEditorKind { Default, CheckBox }

public class StratumGridRowEventArgs(int rowHandle) : EventArgs
{
    public int RowHandle { get; } = rowHandle;
}

public class StratumGridCellValueEventArgs(int rowHandle, StratumGridColumn column) : EventArgs
{
    public int RowHandle { get; } = rowHandle;
    public StratumGridColumn Column { get; } = column;
}

/// <summary>A column by the name of the field it shows.</summary>
public class StratumGridColumn
{
    public StratumGridColumn() { }
    public StratumGridColumn(string fieldName) => FieldName = fieldName;

    public string FieldName { get; set; } = "";
    public string Caption { get; set; } = "";
    public string FormatString { get; set; } = "";
    public int DecimalPlaces { get; set; } = -1;
    public int Width { get; set; } = 100;
    public bool Visible { get; set; } = true;
    public int VisibleIndex { get; set; } = -1;
    public bool AllowEdit { get; set; } = true;
    public GridEditorKind Editor { get; set; }
    public string ToolTip { get; set; } = "";
}

public class StratumGridColumnCollection : System.Collections.ObjectModel.Collection<StratumGridColumn>
{
    private readonly Action _changed;
    internal StratumGridColumnCollection(Action changed) => _changed = changed;

    /// <summary>The column showing that field, or null.</summary>
    public StratumGridColumn? this[string fieldName] => this.FirstOrDefault(c => c.FieldName == fieldName);

    public void AddRange(IEnumerable<StratumGridColumn> columns) { foreach (var c in columns) base.InsertItem(Count, c); _changed(); }
    protected override void InsertItem(int index, StratumGridColumn item) { base.InsertItem(index, item); _changed(); }
    protected override void RemoveItem(int index) { base.RemoveItem(index); _changed(); }
    protected override void ClearItems() { base.ClearItems(); _changed(); }
}

/// <summary>
/// Rows of objects, or of a DataTable, in columns the program defines or, when it defines none, one
/// per public property. A row handle is the row's index in the data source.
/// </summary>
public class StratumGrid : UserControl
{
    private readonly DataGridView _view = new()
    {
        Dock = DockStyle.Fill, AutoGenerateColumns = false, AllowUserToAddRows = false, AllowUserToDeleteRows = false,
        SelectionMode = DataGridViewSelectionMode.FullRowSelect, RowHeadersWidth = 24, BorderStyle = BorderStyle.None,
        BackgroundColor = SystemColors.Window,
    };
    private object? _dataSource;
    private bool _editable;
    private bool _binding;
    private object? _itemType;

    public StratumGrid()
    {
        Controls.Add(_view);
        Columns = new StratumGridColumnCollection(BuildColumns);
        _view.CellDoubleClick += (_, e) => { if (e.RowIndex >= 0) RowDoubleClick?.Invoke(this, new StratumGridRowEventArgs(e.RowIndex)); };
        _view.CurrentCellChanged += (_, _) => { if (!_binding) FocusedRowChanged?.Invoke(this, EventArgs.Empty); };
        _view.SelectionChanged += (_, _) => { if (!_binding) SelectionChanged?.Invoke(this, EventArgs.Empty); };
        _view.CellValueChanged += (_, e) =>
        {
            if (_binding || e.RowIndex < 0 || e.ColumnIndex < 0) return;
            if (_view.Columns[e.ColumnIndex].Tag is StratumGridColumn column)
                CellValueChanged?.Invoke(this, new StratumGridCellValueEventArgs(e.RowIndex, column));
        };
        _view.CurrentCellDirtyStateChanged += (_, _) =>
        {
            // A tick is a value at once, not when the cell is left.
            if (_view.CurrentCell is DataGridViewCheckBoxCell) _view.CommitEdit(DataGridViewDataErrorContexts.Commit);
        };
        _view.DataError += (_, e) => e.ThrowException = false;
        _view.KeyDown += (_, e) => OnKeyDown(e);
        _view.ColumnWidthChanged += (_, _) => { if (!_binding) LayoutChanged?.Invoke(this, EventArgs.Empty); };
        _view.ColumnDisplayIndexChanged += (_, _) => { if (!_binding) LayoutChanged?.Invoke(this, EventArgs.Empty); };
    }

    public StratumGridColumnCollection Columns { get; }

    public object? DataSource
    {
        get => _dataSource;
        set
        {
            _dataSource = value;
            _binding = true;
            try
            {
                // The columns are made again when the rows are of another kind, so a property's type and name are known.
                if (ItemProperties() is { } properties && !ReferenceEquals(ItemType(), _itemType)) { _itemType = ItemType(); BuildColumns(); }
                _view.DataSource = value is DataTable table ? table : value is IList list ? new BindingSource { DataSource = list } : null;
            }
            finally { _binding = false; }
            FocusedRowChanged?.Invoke(this, EventArgs.Empty);
        }
    }

    public bool Editable { get => _editable; set { _editable = value; _view.ReadOnly = !value; } }
    public new bool ReadOnly { get => _view.ReadOnly; set => _view.ReadOnly = value; }
    public bool MultiSelect { get => _view.MultiSelect; set => _view.MultiSelect = value; }
    public bool AllowUserToAddRows { get => _view.AllowUserToAddRows; set => _view.AllowUserToAddRows = value; }
    public bool RowHeadersVisible { get => _view.RowHeadersVisible; set => _view.RowHeadersVisible = value; }
    public bool AllowColumnMoving { get => _view.AllowUserToOrderColumns; set => _view.AllowUserToOrderColumns = value; }
    public bool AllowGrouping { get; set; }

    public int RowCount => _view.Rows.Count;
    public bool IsEditing => _view.IsCurrentCellInEditMode;

    public int FocusedRowHandle
    {
        get => _view.CurrentCell?.RowIndex ?? (_view.Rows.Count > 0 ? 0 : -1);
        set
        {
            if (value < 0 || value >= _view.Rows.Count) return;
            var column = _view.CurrentCell?.ColumnIndex ?? FirstVisibleColumn();
            if (column >= 0) _view.CurrentCell = _view.Rows[value].Cells[column];
        }
    }

    public event EventHandler<StratumGridRowEventArgs>? RowDoubleClick;
    public event EventHandler<StratumGridCellValueEventArgs>? CellValueChanged;
    public event EventHandler? FocusedRowChanged;
    public event EventHandler? SelectionChanged;
    /// <summary>The user moved or resized a column.</summary>
    public event EventHandler? LayoutChanged;

    /// <summary>The object (or DataRowView) behind a row, or null for a handle off the rows.</summary>
    public object? GetRow(int rowHandle) =>
        rowHandle >= 0 && rowHandle < _view.Rows.Count ? _view.Rows[rowHandle].DataBoundItem : null;

    public IEnumerable<int> GetSelectedRows() =>
        _view.SelectedRows.Cast<DataGridViewRow>().Select(r => r.Index)
            .Concat(_view.SelectedCells.Cast<DataGridViewCell>().Select(c => c.RowIndex)).Distinct().OrderBy(i => i).ToList();

    public void ShowEditor(int rowHandle, StratumGridColumn column)
    {
        var view = _view.Columns.Cast<DataGridViewColumn>().FirstOrDefault(c => c.Tag == column);
        if (view is null || rowHandle < 0 || rowHandle >= _view.Rows.Count) return;
        _view.CurrentCell = _view.Rows[rowHandle].Cells[view.Index];
        _view.Focus();
        _view.BeginEdit(true);
    }

    /// <summary>Ends the edit under way, keeping what was typed when <paramref name="accept"/>.</summary>
    public void CloseEditor(bool accept)
    {
        if (!_view.IsCurrentCellInEditMode) return;
        if (accept) _view.EndEdit(); else _view.CancelEdit();
    }

    /// <summary>Each column's field, width, order and visibility, as one line of text.</summary>
    public string SaveLayout() => string.Join(";", _view.Columns.Cast<DataGridViewColumn>()
        .Select(c => $"{c.DataPropertyName},{c.Width},{c.DisplayIndex},{(c.Visible ? 1 : 0)}"));

    public void RestoreLayout(string layout)
    {
        _binding = true;
        try
        {
            foreach (var part in (layout ?? "").Split([';'], StringSplitOptions.RemoveEmptyEntries))
            {
                var bits = part.Split(',');
                if (bits.Length < 4) continue;
                var column = _view.Columns.Cast<DataGridViewColumn>().FirstOrDefault(c => c.DataPropertyName == bits[0]);
                if (column is null || !int.TryParse(bits[1], out var width) || !int.TryParse(bits[2], out var index)) continue;
                column.Width = width;
                column.DisplayIndex = Math.Min(index, _view.Columns.Count - 1);
                column.Visible = bits[3] == "1";
            }
        }
        finally { _binding = false; }
    }

    protected override void OnInvalidated(InvalidateEventArgs e)
    {
        base.OnInvalidated(e);
        _view.Invalidate();
    }

    private int FirstVisibleColumn() => _view.Columns.Cast<DataGridViewColumn>().Where(c => c.Visible).Select(c => c.Index).DefaultIfEmpty(-1).First();

    private void BuildColumns()
    {
        _view.Columns.Clear();
        var defined = Columns.ToList();
        if (defined.Count == 0) defined = PropertyColumns();
        var ordered = defined.Select((c, i) => (c, i)).OrderBy(x => x.c.VisibleIndex >= 0 ? x.c.VisibleIndex : x.i).Select(x => x.c);
        foreach (var column in ordered)
        {
            var property = ItemProperties()?.Find(column.FieldName, false);
            DataGridViewColumn view = column.Editor == GridEditorKind.CheckBox || property?.PropertyType == typeof(bool)
                ? new DataGridViewCheckBoxColumn()
                : new DataGridViewTextBoxColumn();
            view.DataPropertyName = column.FieldName;
            view.Name = column.FieldName;
            view.HeaderText = column.Caption.Length > 0 ? column.Caption : property?.DisplayName ?? column.FieldName;
            view.Width = column.Width;
            view.Visible = column.Visible;
            view.ReadOnly = !column.AllowEdit || property?.IsReadOnly == true;
            view.ToolTipText = column.ToolTip;
            view.Tag = column;
            if (column.FormatString.Length > 0) view.DefaultCellStyle.Format = column.FormatString;
            _view.Columns.Add(view);
        }
    }

    private List<StratumGridColumn> PropertyColumns() =>
        ItemProperties()?.Cast<PropertyDescriptor>().Where(p => p.IsBrowsable)
            .Select(p => new StratumGridColumn(p.Name) { Caption = p.DisplayName, AllowEdit = !p.IsReadOnly }).ToList() ?? [];

    private object? ItemType() => _dataSource switch
    {
        DataTable table => table,
        IList list when list.GetType().IsGenericType => list.GetType().GetGenericArguments()[0],
        IList { Count: > 0 } list => list[0]!.GetType(),
        _ => null,
    };

    private PropertyDescriptorCollection? ItemProperties() => _dataSource switch
    {
        DataTable table => ((ITypedList)table.DefaultView).GetItemProperties(null),
        IList list when list.GetType().IsGenericType => TypeDescriptor.GetProperties(list.GetType().GetGenericArguments()[0]),
        IList { Count: > 0 } list => TypeDescriptor.GetProperties(list[0]!),
        _ => null,
    };
}
