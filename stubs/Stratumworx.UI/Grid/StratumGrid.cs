// Stands in for Stratumworx.UI.Grid: the grid of rows, on a DataGridView.
using System.Collections;
using System.ComponentModel;
using System.Data;
using System.Drawing;
using System.Globalization;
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
    /// <summary>The decimals a typed number keeps, or -1 for as typed.</summary>
    public int DecimalPlaces { get; set; } = -1;
    public int Width { get; set; } = 100;
    public bool Visible { get; set; } = true;
    /// <summary>Where the column shows among the others, or -1 for the order it was added in.</summary>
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
/// per browsable public property. A row handle is the row's index in the data source: the rows are
/// never sorted, so the two always agree.
/// </summary>
public class StratumGrid : UserControl
{
    private readonly DataGridView _view = new()
    {
        Dock = DockStyle.Fill, AutoGenerateColumns = false, AllowUserToAddRows = false, AllowUserToDeleteRows = false,
        AllowUserToOrderColumns = true, MultiSelect = false, SelectionMode = DataGridViewSelectionMode.FullRowSelect,
        RowHeadersWidth = 24, BorderStyle = BorderStyle.None, BackgroundColor = SystemColors.Window,
    };
    private object? _dataSource;
    private object? _itemType;
    private bool _editable;
    private bool _stale = true;
    private int _focusedRow = -1;
    private int _dragged = -1;
    // The key pressed with Control or Alt, until it is let go.
    private Keys _held;
    // Above zero while the grid itself changes its columns or rows, so that only what the user does
    // raises the events.
    private int _quiet;
    // The cell open for typing and the value it opened with: Mono pushes a cell left unchanged too, .NET's grid doesn't.
    private (int Row, int Column, object? Value)? _opened;

    public StratumGrid()
    {
        Controls.Add(_view);
        Columns = new StratumGridColumnCollection(() => _stale = true);
        _view.CellDoubleClick += (_, e) => { if (e.RowIndex >= 0) RowDoubleClick?.Invoke(this, new StratumGridRowEventArgs(e.RowIndex)); };
        _view.CurrentCellChanged += (_, _) => { if (_quiet == 0) FocusMoved(); };
        _view.SelectionChanged += (_, _) => { if (_quiet == 0) SelectionChanged?.Invoke(this, EventArgs.Empty); };
        // The cell's value is pushed into the row's object before this is raised, and only when it changed.
        _view.CellBeginEdit += (_, e) => _opened = (e.RowIndex, e.ColumnIndex, _view[e.ColumnIndex, e.RowIndex].Value);
        _view.CellEndEdit += (_, _) => _opened = null;
        _view.CellValueChanged += (_, e) =>
        {
            if (_quiet == 0 && e.RowIndex >= 0 && e.ColumnIndex >= 0 && _view.Columns[e.ColumnIndex].Tag is StratumGridColumn column
                && !Equals(_opened, (e.RowIndex, e.ColumnIndex, _view[e.ColumnIndex, e.RowIndex].Value)))
                CellValueChanged?.Invoke(this, new StratumGridCellValueEventArgs(e.RowIndex, column));
        };
        // A tick is a value at once, not when the cell is left.
        _view.CellContentClick += (_, _) => { if (_view.CurrentCell is DataGridViewCheckBoxCell) _view.EndEdit(); };
        _view.DataError += (_, e) => e.ThrowException = false;
        _view.KeyDown += (_, e) => { _held = e.Control || e.Alt ? e.KeyCode : Keys.None; OnKeyDown(e); };
        _view.KeyUp += (_, e) => { if (e.KeyCode == _held) _held = Keys.None; };
        _view.ColumnWidthChanged += (_, _) => UserLayout();
        _view.ColumnDisplayIndexChanged += (_, _) => UserLayout();
        _view.ColumnStateChanged += (_, e) => { if (e.StateChanged == DataGridViewElementStates.Visible) UserLayout(); };
        _view.ColumnHeaderMouseClick += (_, e) => { if (e.Button == MouseButtons.Right) ColumnMenu().Show(_view, _view.PointToClient(Cursor.Position)); };
        // A header dragged onto another takes its place.
        _view.MouseDown += (_, e) => _dragged = e.Button == MouseButtons.Left ? HeaderAt(e.Location) : -1;
        _view.MouseUp += (_, e) =>
        {
            var target = HeaderAt(e.Location);
            if (AllowColumnMoving && _dragged >= 0 && target >= 0 && target != _dragged)
            {
                var order = Ordered().ToList();
                order.Remove(_view.Columns[_dragged]);
                order.Insert(_view.Columns[target].DisplayIndex, _view.Columns[_dragged]);
                Arrange(order);
            }
            _dragged = -1;
        };
    }

    public StratumGridColumnCollection Columns { get; }

    public object? DataSource
    {
        get => _dataSource;
        set
        {
            _dataSource = value;
            _quiet++;
            try
            {
                // Rows of another kind may turn a column into a check box or make it read-only, so the
                // columns are made again, keeping how the user laid them out.
                var type = ItemType();
                if (type is not null && !Equals(type, _itemType))
                {
                    var layout = _view.Columns.Count > 0 && !_stale ? SaveLayout() : null;
                    _itemType = type;
                    BuildColumns();
                    if (layout is not null) RestoreLayout(layout);
                }
                EnsureColumns();
                _view.DataSource = value is DataTable table ? table : value is IList list ? new BindingSource { DataSource = list } : null;
            }
            finally { _quiet--; }
            _focusedRow = _view.CurrentCell?.RowIndex ?? -1;
            FocusedRowChanged?.Invoke(this, EventArgs.Empty);
            SelectionChanged?.Invoke(this, EventArgs.Empty);
        }
    }

    /// <summary>Whether cells can be typed in at all; a column's AllowEdit and a read-only property still hold theirs.</summary>
    public bool Editable { get => _editable; set { _editable = value; ApplyReadOnly(); } }
    public bool ReadOnly { get => !Editable; set => Editable = !value; }
    public bool MultiSelect { get => _view.MultiSelect; set => _view.MultiSelect = value; }
    public bool AllowUserToAddRows { get => _view.AllowUserToAddRows; set => _view.AllowUserToAddRows = value; }
    public bool RowHeadersVisible { get => _view.RowHeadersVisible; set => _view.RowHeadersVisible = value; }
    public bool AllowColumnMoving { get => _view.AllowUserToOrderColumns; set => _view.AllowUserToOrderColumns = value; }
    /// <summary>Rows are never grouped here, so the flag only records what was asked.</summary>
    public bool AllowGrouping { get; set; }

    public int RowCount => _view.Rows.Count;
    public bool IsEditing => _view.IsCurrentCellInEditMode;

    public int FocusedRowHandle
    {
        get => _view.CurrentCell?.RowIndex ?? (_view.Rows.Count > 0 ? 0 : -1);
        set
        {
            // Mono's grid drops the highlighted rows when the current cell is set again, so the focused row is left as it is.
            if (value < 0 || value >= _view.Rows.Count || value == _view.CurrentCell?.RowIndex) return;
            var column = _view.CurrentCell?.ColumnIndex ?? FirstVisibleColumn();
            if (column >= 0) _view.CurrentCell = _view.Rows[value].Cells[column];
        }
    }

    public event EventHandler<StratumGridRowEventArgs>? RowDoubleClick;
    public event EventHandler<StratumGridCellValueEventArgs>? CellValueChanged;
    public event EventHandler? FocusedRowChanged;
    public event EventHandler? SelectionChanged;
    /// <summary>The user resized, moved, showed or hid a column.</summary>
    public event EventHandler? LayoutChanged;

    /// <summary>The object (or DataRowView) behind a row, or null for a handle off the rows.</summary>
    public object? GetRow(int rowHandle) =>
        rowHandle >= 0 && rowHandle < _view.Rows.Count ? _view.Rows[rowHandle].DataBoundItem : null;

    public IEnumerable<int> GetSelectedRows() =>
        _view.SelectedRows.Cast<DataGridViewRow>().Select(r => r.Index).OrderBy(i => i).ToList();

    /// <summary>Focuses the cell and opens it for typing, its text selected.</summary>
    public void ShowEditor(int rowHandle, StratumGridColumn column)
    {
        EnsureColumns();
        var view = _view.Columns.Cast<DataGridViewColumn>().FirstOrDefault(c => c.Tag == column);
        if (view is null || !view.Visible || rowHandle < 0 || rowHandle >= _view.Rows.Count) return;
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

    /// <summary>Each column's field, width, place and visibility, as one line of text.</summary>
    public string SaveLayout()
    {
        EnsureColumns();
        return string.Join(";", _view.Columns.Cast<DataGridViewColumn>()
            .Select(c => $"{c.DataPropertyName},{c.Width},{c.DisplayIndex},{(c.Visible ? 1 : 0)}"));
    }

    /// <summary>Puts back a layout from <see cref="SaveLayout"/>; fields it doesn't name keep theirs.</summary>
    public void RestoreLayout(string layout)
    {
        EnsureColumns();
        _quiet++;
        try
        {
            var places = new Dictionary<DataGridViewColumn, int>();
            foreach (var part in (layout ?? "").Split([';'], StringSplitOptions.RemoveEmptyEntries).Select(p => p.Split(',')))
            {
                if (part.Length != 4 || !int.TryParse(part[1], out var width) || !int.TryParse(part[2], out var place)
                    || _view.Columns.Cast<DataGridViewColumn>().FirstOrDefault(c => c.DataPropertyName == part[0]) is not { } column) continue;
                column.Width = width;
                column.Visible = part[3] == "1";
                places[column] = place;
            }
            // A column the layout doesn't name keeps its place among the others.
            Arrange(Ordered().OrderBy(c => places.TryGetValue(c, out var place) ? place : c.DisplayIndex));
        }
        finally { _quiet--; }
    }

    /// <summary>Repaints the rows from their objects, which may have changed behind the grid's back.</summary>
    protected override void OnInvalidated(InvalidateEventArgs e)
    {
        base.OnInvalidated(e);
        _view.Invalidate();
    }

    protected override void OnHandleCreated(EventArgs e)
    {
        base.OnHandleCreated(e);
        EnsureColumns();
    }

    protected override void OnGotFocus(EventArgs e)
    {
        base.OnGotFocus(e);
        _view.Focus();
    }

    private void FocusMoved()
    {
        var row = _view.CurrentCell?.RowIndex ?? -1;
        if (row == _focusedRow) return;
        _focusedRow = row;
        FocusedRowChanged?.Invoke(this, EventArgs.Empty);
    }

    private void UserLayout()
    {
        if (_quiet == 0) LayoutChanged?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>The columns to show or hide, ticked when shown, at a right-click on the headers.</summary>
    private ContextMenuStrip ColumnMenu()
    {
        var menu = new ContextMenuStrip();
        foreach (var column in Ordered())
        {
            var item = new ToolStripMenuItem(column.HeaderText.Length > 0 ? column.HeaderText : column.DataPropertyName) { Checked = column.Visible };
            // The last column shown stays, so the grid never shows none.
            item.Click += (_, _) => { if (!column.Visible || _view.Columns.GetColumnCount(DataGridViewElementStates.Visible) > 1) column.Visible = !column.Visible; };
            menu.Items.Add(item);
        }
        menu.Closed += (_, _) => BeginInvoke((Action)menu.Dispose);
        return menu;
    }

    /// <summary>The column whose header is under the point, away from the edges where a drag sizes it; or -1.</summary>
    private int HeaderAt(Point point)
    {
        var hit = _view.HitTest(point.X, point.Y);
        if (hit.Type != DataGridViewHitTestType.ColumnHeader || hit.ColumnIndex < 0) return -1;
        var header = _view.GetCellDisplayRectangle(hit.ColumnIndex, -1, false);
        return point.X > header.Left + 6 && point.X < header.Right - 6 ? hit.ColumnIndex : -1;
    }

    private IEnumerable<DataGridViewColumn> Ordered() => _view.Columns.Cast<DataGridViewColumn>().OrderBy(c => c.DisplayIndex);

    /// <summary>
    /// Puts the columns in this order. Mono's grid numbers the places afresh after each one is set,
    /// settling a tie anyhow, so each column in turn is sent past the last place.
    /// </summary>
    private static void Arrange(IEnumerable<DataGridViewColumn> order)
    {
        foreach (var column in order.ToList()) column.DisplayIndex = int.MaxValue;
    }

    private int FirstVisibleColumn() => Ordered().Where(c => c.Visible).Select(c => c.Index).DefaultIfEmpty(-1).First();

    private void EnsureColumns()
    {
        if (_stale) BuildColumns();
    }

    private void BuildColumns()
    {
        _stale = false;
        _quiet++;
        try
        {
            _view.Columns.Clear();
            var defined = Columns.Count > 0 ? Columns.ToList() : PropertyColumns();
            var ordered = defined.Select((c, i) => (c, i)).OrderBy(x => x.c.VisibleIndex >= 0 ? x.c.VisibleIndex : x.i).Select(x => x.c);
            foreach (var column in ordered)
            {
                var property = ItemProperties()?.Find(column.FieldName, false);
                var type = Nullable.GetUnderlyingType(property?.PropertyType ?? typeof(object)) ?? property?.PropertyType;
                DataGridViewColumn view = column.Editor == GridEditorKind.CheckBox || type == typeof(bool)
                    ? new DataGridViewCheckBoxColumn()
                    : new DataGridViewColumn(new TextCell());
                view.DataPropertyName = column.FieldName;
                view.ValueType = property?.PropertyType ?? typeof(string);
                view.Name = column.FieldName;
                view.HeaderText = column.Caption.Length > 0 ? column.Caption : property?.DisplayName ?? column.FieldName;
                view.Width = column.Width;
                view.Visible = column.Visible;
                view.ToolTipText = column.ToolTip;
                view.SortMode = DataGridViewColumnSortMode.NotSortable;
                view.Tag = column;
                view.DefaultCellStyle.Format = column.FormatString.Length > 0 ? column.FormatString
                    : column.DecimalPlaces >= 0 ? "n" + column.DecimalPlaces : "";
                _view.Columns.Add(view);
            }
            ApplyReadOnly();
        }
        finally { _quiet--; }
    }

    private void ApplyReadOnly()
    {
        foreach (DataGridViewColumn view in _view.Columns)
            view.ReadOnly = !_editable || view.Tag is StratumGridColumn { AllowEdit: false }
                || ItemProperties()?.Find(view.DataPropertyName, false) is { IsReadOnly: true };
    }

    private List<StratumGridColumn> PropertyColumns() =>
        ItemProperties()?.Cast<PropertyDescriptor>().Where(p => p.IsBrowsable)
            .Select(p => new StratumGridColumn(p.Name) { Caption = p.DisplayName }).ToList() ?? [];

    private object? ItemType() => _dataSource switch
    {
        DataTable table => table,
        IList list when list.GetType().IsGenericType => list.GetType().GetGenericArguments()[0],
        IList { Count: > 0 } list => list[0]!.GetType(),
        _ => null,
    };

    private PropertyDescriptorCollection? ItemProperties() => _itemType switch
    {
        DataTable table => ((ITypedList)table.DefaultView).GetItemProperties(null),
        Type type => TypeDescriptor.GetProperties(type),
        _ => null,
    };

    /// <summary>
    /// A text cell that reads back what it shows ("45,210" is a number, "2025/03" a month) and opens
    /// a number for typing without its grouping, to the column's decimals.
    /// </summary>
    private sealed class TextCell : DataGridViewTextBoxCell
    {
        /// <summary>
        /// A key with Control or Alt held, Ctrl+V say, is a command for the grid. Mono's cell would open for typing on it,
        /// and asks again as each key is let go, so the V let go after Control is not taken for a V typed either.
        /// </summary>
        public override bool KeyEntersEditMode(KeyEventArgs e) =>
            !e.Control && !e.Alt && e.KeyCode != (DataGridView?.Parent as StratumGrid)?._held && base.KeyEntersEditMode(e);

        /// <summary>Mono gives the grid the focus back only when an edit is kept: one left with Escape left it nowhere, and keys with it.</summary>
        public override void DetachEditingControl()
        {
            var focused = DataGridView?.EditingControl?.Focused == true;
            base.DetachEditingControl();
            if (focused) DataGridView!.Focus();
        }

        public override void InitializeEditingControl(int rowIndex, object initialFormattedValue, DataGridViewCellStyle dataGridViewCellStyle)
        {
            base.InitializeEditingControl(rowIndex, initialFormattedValue, dataGridViewCellStyle);
            if (GetValue(rowIndex) is decimal or double or float && DataGridView?.EditingControl is { } editor)
                editor.Text = Convert.ToDecimal(GetValue(rowIndex), CultureInfo.CurrentCulture)
                    .ToString(Places >= 0 ? "F" + Places : "0.##########", CultureInfo.CurrentCulture);
        }

        public override object ParseFormattedValue(object formattedValue, DataGridViewCellStyle cellStyle,
            TypeConverter? formattedValueTypeConverter, TypeConverter? valueTypeConverter)
        {
            var text = (formattedValue as string ?? "").Trim();
            var type = OwningColumn?.ValueType ?? ValueType;
            type = Nullable.GetUnderlyingType(type) ?? type;
            if (type == typeof(decimal) || type == typeof(double) || type == typeof(float) || type == typeof(int))
            {
                var number = decimal.Parse(text, NumberStyles.Number, CultureInfo.CurrentCulture);
                return Convert.ChangeType(Places >= 0 ? Math.Round(number, Places, MidpointRounding.AwayFromZero) : number, type, CultureInfo.CurrentCulture);
            }
            if (type == typeof(DateTime))
                return DateTime.TryParseExact(text, cellStyle.Format, CultureInfo.CurrentCulture, DateTimeStyles.None, out var date)
                    ? date : DateTime.Parse(text, CultureInfo.CurrentCulture);
            return base.ParseFormattedValue(formattedValue, cellStyle, formattedValueTypeConverter, valueTypeConverter);
        }

        private int Places => OwningColumn?.Tag is StratumGridColumn column ? column.DecimalPlaces : -1;
    }
}
