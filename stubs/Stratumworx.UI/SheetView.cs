// Stands in for Stratumworx.UI: the spreadsheet view, its formula bar, the zoom bar and the spreadsheet's ribbon page.
using System.Drawing;
using System.Globalization;
using System.Windows.Forms;
using Stratumworx.Sheets;

namespace Stratumworx.UI;

/// <summary>The active sheet of a <see cref="Sheets.Workbook"/>, shown and edited as a spreadsheet.</summary>
public partial class StratumSheetView : Control
{
    private readonly VScrollBar _vertical = new();
    private readonly HScrollBar _horizontal = new();
    private readonly TextBox _editor = new() { Visible = false, BorderStyle = BorderStyle.FixedSingle };
    private Workbook? _workbook;
    private int _zoom = 100;
    private int _scrollBarWidth;
    private string? _shownName;
    private int _top, _left;
    private bool _scrolling, _dragging;
    // What the editor is typing into: a cell of a sheet, or a sheet's name on its tab.
    private Worksheet? _editSheet;
    private CellAddress _editCell;
    private bool _renaming;

    public StratumSheetView()
    {
        SetStyle(ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer | ControlStyles.UserPaint | ControlStyles.Selectable | ControlStyles.ResizeRedraw, true);
        BackColor = Color.White;
        Controls.Add(_vertical);
        Controls.Add(_horizontal);
        Controls.Add(_editor);
        _vertical.ValueChanged += (_, _) => Scrolled();
        _horizontal.ValueChanged += (_, _) => Scrolled();
        _editor.PreviewKeyDown += (_, e) => e.IsInputKey |= e.KeyCode is Keys.Tab or Keys.Enter or Keys.Escape;
        _editor.KeyDown += Editor_KeyDown;
        _editor.TextChanged += (_, _) => CellShown?.Invoke(this, EventArgs.Empty);
    }

    public Workbook? Workbook
    {
        get => _workbook;
        set
        {
            CancelEdit();
            if (_workbook != null) { _workbook.Changed -= Book_Changed; _workbook.ActiveSheetChanged -= Book_Changed; _workbook.SelectionChanged -= Book_SelectionChanged; }
            _workbook = value;
            if (value != null) { value.Changed += Book_Changed; value.ActiveSheetChanged += Book_Changed; value.SelectionChanged += Book_SelectionChanged; }
            _shownName = null;
            _firstTab = 0;
            Book_Changed(this, EventArgs.Empty);
        }
    }

    private Worksheet? Sheet => _workbook?.ActiveSheet;

    public int Zoom
    {
        get => _zoom;
        set
        {
            value = Math.Max(10, Math.Min(400, value));
            if (_zoom == value) return;
            _zoom = value;
            PlaceEditor();
            UpdateScrollBars();
            Invalidate();
            ZoomChanged?.Invoke(this, EventArgs.Empty);
        }
    }

    /// <summary>The scroll bars' thickness in pixels; 0 for the system's own.</summary>
    public int ScrollBarWidth
    {
        get => _scrollBarWidth;
        set
        {
            value = Math.Max(0, value);
            if (_scrollBarWidth == value) return;
            _scrollBarWidth = value;
            PerformLayout();
            Invalidate();
            ScrollBarWidthChanged?.Invoke(this, EventArgs.Empty);
        }
    }

    /// <summary>Asked before a sheet is renamed: a message refuses the rename, null lets it through.</summary>
    public Func<Worksheet, string?>? WhyNotRename { get; set; }

    public event EventHandler? ZoomChanged;
    public event EventHandler? ScrollBarWidthChanged;
    /// <summary>The active cell, what it holds or what is being typed into it changed.</summary>
    internal event EventHandler? CellShown;

    /// <summary>What is being typed into the active cell, or null when nothing is.</summary>
    internal string? EditText => _editor.Visible && !_renaming ? _editor.Text : null;

    /// <summary>Puts a half-typed value into its cell, or a half-typed name on its sheet.</summary>
    public void CommitEdit()
    {
        if (!_editor.Visible || _editSheet is not { } sheet) return;
        var text = _editor.Text;
        var renaming = _renaming;
        CancelEdit();
        if (renaming) Rename(sheet, text.Trim());
        else Put(sheet, _editCell, text);
    }

    private void CancelEdit()
    {
        if (!_editor.Visible) return;
        var focused = _editor.Focused;
        _editor.Visible = false;
        _editSheet = null;
        _renaming = false;
        if (focused) Focus();
        CellShown?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>Types the text into the cell as the user would: "=…" is a formula, numbers and dates become numbers.</summary>
    internal void Put(Worksheet sheet, CellAddress cell, string text)
    {
        var value = Typed(text);
        sheet.Workbook.Batch(() =>
        {
            sheet.SetValue(cell, value);
            // A date typed into a cell of no format is shown as a date, not as its serial.
            if (value is double && Typed(text, dates: false) is not double && sheet.GetStyle(cell).NumberFormat is "" or "General")
                sheet.Format(cell.ToString(), s => s with { NumberFormat = "yyyy/mm/dd" });
        });
    }

    private static object? Typed(string text, bool dates = true)
    {
        var trimmed = text.Trim();
        if (trimmed.Length == 0) return null;
        if (trimmed.StartsWith("=", StringComparison.Ordinal)) return trimmed;
        foreach (var culture in new[] { CultureInfo.CurrentCulture, CultureInfo.InvariantCulture })
        {
            if (double.TryParse(trimmed, NumberStyles.Float | NumberStyles.AllowThousands, culture, out var number)) return number;
            if (dates && DateTime.TryParse(trimmed, culture, DateTimeStyles.AllowWhiteSpaces, out var date)) return date.ToOADate();
        }
        return text;
    }

    /// <summary>What the cell holds as it is typed: a formula as written, a date in a date format as a date.</summary>
    internal static string Editable(Worksheet sheet, CellAddress cell)
    {
        var formula = sheet.GetFormula(cell);
        if (formula.StartsWith("=", StringComparison.Ordinal) || sheet.GetValue(cell) is not double serial || !CellValue.TryDate(serial, out var date)
            || System.Text.RegularExpressions.Regex.Replace(sheet.GetStyle(cell).NumberFormat, "\"[^\"]*\"|\\[[^\\]]*\\]", "").IndexOfAny(['y', 'Y', 'd', 'D']) < 0)
            return formula;
        return date.ToString(date.TimeOfDay == TimeSpan.Zero ? "yyyy/MM/dd" : "yyyy/MM/dd HH:mm", CultureInfo.InvariantCulture);
    }

    /// <summary>Asks <see cref="WhyNotRename"/> first, then opens the sheet's name for typing on its tab.</summary>
    internal void BeginRename(Worksheet sheet)
    {
        CommitEdit();
        if (WhyNotRename?.Invoke(sheet) is { } why)
        {
            StratumMessageBox.Show(FindForm(), why, "Rename Sheet", MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }
        if (_workbook?.ActiveSheet != sheet) _workbook?.Activate(sheet.Name);
        OpenEditor(sheet, default, sheet.Name, renaming: true);
    }

    private void Rename(Worksheet sheet, string name)
    {
        if (name.Length == 0 || name == sheet.Name || _workbook is not { } book) return;
        var why = name.Length > 31 || name.IndexOfAny(@"[]:*?/\".ToCharArray()) >= 0
            ? $"\"{name}\" can't be a sheet's name: it must be 31 characters or fewer, without [ ] : * ? / or \\."
            : book[name] is { } other && other != sheet ? $"There is already a sheet named \"{name}\"." : null;
        if (why != null) StratumMessageBox.Show(FindForm(), why, "Rename Sheet", MessageBoxButtons.OK, MessageBoxIcon.Information);
        else
        {
            // The sheet keeps its place in the view under its new name.
            if (sheet == Sheet) _shownName = name;
            book.RenameSheet(sheet, name);
        }
    }

    private void BeginEdit(string text)
    {
        if (Sheet is not { } sheet) return;
        OpenEditor(sheet, sheet.ActiveCell, text, renaming: false);
    }

    private void OpenEditor(Worksheet sheet, CellAddress cell, string text, bool renaming)
    {
        _editSheet = sheet;
        _editCell = cell;
        _renaming = renaming;
        _editor.Text = text;
        PlaceEditor();
        _editor.Visible = true;
        _editor.Focus();
        _editor.SelectionStart = text.Length;
        CellShown?.Invoke(this, EventArgs.Empty);
    }

    private void PlaceEditor()
    {
        if (_editSheet is not { } sheet) return;
        var bounds = _renaming ? TabBounds(sheet) : CellBounds(sheet, _editCell);
        _editor.Font = _renaming ? Font : CellFont(sheet.GetStyle(_editCell));
        _editor.Bounds = _renaming ? bounds : new Rectangle(bounds.X, bounds.Y, Math.Max(bounds.Width, Zoomed(64)), Math.Max(bounds.Height, _editor.PreferredHeight));
    }

    private void Editor_KeyDown(object? sender, KeyEventArgs e)
    {
        switch (e.KeyCode)
        {
            case Keys.Escape: CancelEdit(); break;
            case Keys.Enter when _renaming: CommitEdit(); break;
            case Keys.Enter: CommitEdit(); Move(e.Shift ? -1 : 1, 0, false); break;
            case Keys.Tab when !_renaming: CommitEdit(); Move(0, e.Shift ? -1 : 1, false); break;
            case Keys.Up or Keys.Down when !_renaming: CommitEdit(); Move(e.KeyCode == Keys.Up ? -1 : 1, 0, false); break;
            default: return;
        }
        e.Handled = e.SuppressKeyPress = true;
    }

    private void Book_Changed(object? sender, EventArgs e)
    {
        if (_editor.Visible && _editSheet != Sheet) CancelEdit();
        // A sheet shown afresh starts at its top left; one written again under its name keeps its place.
        if (Sheet?.Name != _shownName)
        {
            _shownName = Sheet?.Name;
            _top = Sheet?.FrozenRows ?? 0;
            _left = Sheet?.FrozenColumns ?? 0;
            ShowTab();
            if (Sheet is { } sheet) ScrollTo(sheet.ActiveCell);
        }
        UpdateScrollBars();
        Invalidate();
        CellShown?.Invoke(this, EventArgs.Empty);
    }

    private void Book_SelectionChanged(object? sender, EventArgs e)
    {
        if (sender != Sheet || Sheet is not { } sheet) return;
        // Moving off the cell being typed in puts what was typed in.
        if (_editor.Visible && !_renaming && _editCell != sheet.ActiveCell) CommitEdit();
        ScrollTo(sheet.ActiveCell);
        Invalidate();
        CellShown?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>Moves the active cell, or with <paramref name="extend"/> the far corner of the selection.</summary>
    private void Move(int rows, int columns, bool extend)
    {
        if (Sheet is not { } sheet) return;
        var active = sheet.ActiveCell;
        var range = sheet.Selection;
        if (!extend)
        {
            var to = new CellAddress(Math.Max(0, active.Row + rows), Math.Max(0, active.Column + columns));
            sheet.Select(CellRange.Of(to), to);
            return;
        }
        // The corner away from the active cell is the one that moves.
        var row = range.Top == active.Row ? range.Bottom : range.Top;
        var column = range.Left == active.Column ? range.Right : range.Left;
        var corner = new CellAddress(Math.Max(0, row + rows), Math.Max(0, column + columns));
        sheet.Select(new CellRange(active.Row, active.Column, corner.Row, corner.Column), active);
        ScrollTo(corner);
    }

    private void Extend(CellAddress corner)
    {
        if (Sheet is not { } sheet) return;
        var active = sheet.ActiveCell;
        sheet.Select(new CellRange(active.Row, active.Column, corner.Row, corner.Column), active);
    }

    protected override bool IsInputKey(Keys keyData) =>
        (keyData & Keys.KeyCode) is Keys.Up or Keys.Down or Keys.Left or Keys.Right or Keys.Tab or Keys.Enter || base.IsInputKey(keyData);

    protected override void OnKeyDown(KeyEventArgs e)
    {
        base.OnKeyDown(e);
        if (Sheet is not { } sheet || e.Handled) return;
        var page = Math.Max(1, VisibleRows(sheet) - 1);
        switch (e.KeyCode)
        {
            case Keys.Up: Move(-1, 0, e.Shift); break;
            case Keys.Down: Move(1, 0, e.Shift); break;
            case Keys.Left: Move(0, -1, e.Shift); break;
            case Keys.Right: Move(0, 1, e.Shift); break;
            case Keys.PageUp: Move(-page, 0, e.Shift); break;
            case Keys.PageDown: Move(page, 0, e.Shift); break;
            case Keys.Enter: Move(e.Shift ? -1 : 1, 0, false); break;
            case Keys.Tab: Move(0, e.Shift ? -1 : 1, false); break;
            case Keys.Home: Move(e.Control ? -sheet.ActiveCell.Row : 0, -sheet.ActiveCell.Column, e.Shift); break;
            case Keys.F2: BeginEdit(Editable(sheet, sheet.ActiveCell)); break;
            case Keys.Delete:
                sheet.Workbook.Batch(() => { foreach (var cell in sheet.Selection.Cells()) if (sheet.GetValue(cell) != null) sheet.SetValue(cell, null); });
                break;
            default: return;
        }
        e.Handled = true;
    }

    protected override void OnKeyPress(KeyPressEventArgs e)
    {
        base.OnKeyPress(e);
        if (e.Handled || char.IsControl(e.KeyChar) || Sheet == null) return;
        // A key typed on a cell starts it afresh with that key.
        BeginEdit(e.KeyChar.ToString());
        e.Handled = true;
    }

    protected override void OnMouseDown(MouseEventArgs e)
    {
        base.OnMouseDown(e);
        Focus();
        CommitEdit();
        if (Sheet is not { } sheet || e.Button != MouseButtons.Left) return;
        if (TabAt(e.Location) is { } tab) { ClickTab(tab); return; }
        var (row, column) = HitCell(sheet, e.Location);
        if (row < 0 && column < 0) return;
        var used = sheet.UsedRange;
        // A header picks its whole row or column, as far as the sheet is used.
        var range = row < 0 ? new CellRange(0, column, Math.Max(used?.Bottom ?? 0, sheet.ActiveCell.Row), column)
            : column < 0 ? new CellRange(row, 0, row, Math.Max(used?.Right ?? 0, 0))
            : (CellRange?)null;
        if (range is { } whole) { sheet.Select(whole, whole.TopLeft); return; }
        var cell = new CellAddress(row, column);
        if ((ModifierKeys & Keys.Shift) != 0) Extend(cell);
        else sheet.Select(CellRange.Of(cell), cell);
        _dragging = true;
    }

    protected override void OnMouseMove(MouseEventArgs e)
    {
        base.OnMouseMove(e);
        if (!_dragging || Sheet is not { } sheet) return;
        var (row, column) = HitCell(sheet, e.Location);
        if (row >= 0 && column >= 0 && sheet.Selection.ToString() != new CellRange(sheet.ActiveCell.Row, sheet.ActiveCell.Column, row, column).ToString())
            Extend(new CellAddress(row, column));
    }

    protected override void OnMouseUp(MouseEventArgs e)
    {
        base.OnMouseUp(e);
        _dragging = false;
    }

    protected override void OnMouseDoubleClick(MouseEventArgs e)
    {
        base.OnMouseDoubleClick(e);
        if (Sheet is not { } sheet) return;
        if (TabAt(e.Location) is { Sheet: { } tab }) BeginRename(tab);
        else if (HitCell(sheet, e.Location) is ( >= 0, >= 0)) BeginEdit(Editable(sheet, sheet.ActiveCell));
    }

    protected override void OnMouseWheel(MouseEventArgs e)
    {
        base.OnMouseWheel(e);
        var steps = e.Delta / 120;
        if ((ModifierKeys & Keys.Control) != 0) Zoom += steps * 10;
        else if (_vertical.Enabled) _vertical.Value = Math.Max(_vertical.Minimum, Math.Min(_vertical.Maximum - _vertical.LargeChange + 1, _vertical.Value - steps * 3));
    }

    private void Scrolled()
    {
        if (_scrolling) return;
        _top = _vertical.Value;
        _left = _horizontal.Value;
        PlaceEditor();
        Invalidate();
    }

    /// <summary>Scrolls so the cell shows, unless it is in the frozen panes.</summary>
    private void ScrollTo(CellAddress cell)
    {
        if (Sheet is not { } sheet) return;
        _top = ScrolledTo(cell.Row, sheet.FrozenRows, _top, CellArea.Bottom - FrozenBottom(sheet), r => Zoomed(sheet.RowHeight(r)));
        _left = ScrolledTo(cell.Column, sheet.FrozenColumns, _left, CellArea.Right - FrozenRight(sheet), c => Zoomed(sheet.ColumnWidth(c)));
        UpdateScrollBars();
    }

    private void UpdateScrollBars()
    {
        _scrolling = true;
        try
        {
            var sheet = Sheet;
            var used = sheet?.UsedRange;
            SetRange(_vertical, sheet?.FrozenRows ?? 0, Math.Max(used?.Bottom ?? 0, Math.Max(sheet?.ActiveCell.Row ?? 0, _top)) + 20, sheet == null ? 1 : VisibleRows(sheet), _top);
            SetRange(_horizontal, sheet?.FrozenColumns ?? 0, Math.Max(used?.Right ?? 0, Math.Max(sheet?.ActiveCell.Column ?? 0, _left)) + 10, sheet == null ? 1 : VisibleColumns(sheet), _left);
        }
        finally { _scrolling = false; }
    }

    private static void SetRange(ScrollBar bar, int minimum, int maximum, int page, int value)
    {
        bar.Minimum = minimum;
        bar.Maximum = Math.Max(minimum, maximum);
        bar.LargeChange = Math.Max(1, page);
        bar.Value = Math.Max(minimum, Math.Min(bar.Maximum, value));
    }

    protected override void OnLayout(LayoutEventArgs e)
    {
        base.OnLayout(e);
        var thickness = ScrollThickness;
        var strip = StripHeight;
        _vertical.Bounds = new Rectangle(Width - thickness, 0, thickness, Math.Max(0, Height - strip));
        var tabs = Math.Max(120, (Width - thickness) * 3 / 5);
        _horizontal.Bounds = new Rectangle(tabs, Height - strip, Math.Max(0, Width - thickness - tabs), strip);
        UpdateScrollBars();
    }
}

/// <summary>The active cell's address and what it holds, a formula as written; both can be typed in.</summary>
public class StratumFormulaBar : Control
{
    private readonly TextBox _address = new() { Dock = DockStyle.Left, Width = 80 };
    private readonly Label _fx = new() { Dock = DockStyle.Left, Width = 28, Text = "fx", TextAlign = ContentAlignment.MiddleCenter };
    private readonly TextBox _content = new() { Dock = DockStyle.Fill };
    private StratumSheetView? _view;
    private bool _typing;

    public StratumFormulaBar()
    {
        Height = _content.PreferredHeight + 2;
        Controls.Add(_content);
        Controls.Add(_fx);
        Controls.Add(_address);
        _address.KeyDown += Address_KeyDown;
        _content.KeyDown += Content_KeyDown;
        _content.TextChanged += (_, _) => _typing = _content.Focused;
    }

    public StratumSheetView? SheetView
    {
        get => _view;
        set
        {
            if (_view != null) _view.CellShown -= View_CellShown;
            _view = value;
            if (value != null) value.CellShown += View_CellShown;
            Show(true);
        }
    }

    private Worksheet? Sheet => _view?.Workbook?.ActiveSheet;

    private void View_CellShown(object? sender, EventArgs e) => Show(false);

    /// <summary>The active cell again, unless the user is typing a content of their own.</summary>
    private void Show(bool always)
    {
        var sheet = Sheet;
        var address = sheet?.ActiveCell.ToString() ?? "";
        if (!always && _typing && _address.Text == address) return;
        _address.Text = address;
        _content.Text = _view?.EditText ?? (sheet is null ? "" : StratumSheetView.Editable(sheet, sheet.ActiveCell));
        _typing = false;
    }

    private void Content_KeyDown(object? sender, KeyEventArgs e)
    {
        if (e.KeyCode is not (Keys.Enter or Keys.Escape) || _view is null || Sheet is not { } sheet) return;
        e.Handled = e.SuppressKeyPress = true;
        var text = _content.Text;
        _typing = false;
        _view.Focus();
        if (e.KeyCode == Keys.Enter) _view.Put(sheet, sheet.ActiveCell, text);
        Show(true);
    }

    private void Address_KeyDown(object? sender, KeyEventArgs e)
    {
        if (e.KeyCode is not (Keys.Enter or Keys.Escape) || _view is null || Sheet is not { } sheet) return;
        e.Handled = e.SuppressKeyPress = true;
        // A cell or a range typed here is gone to; anything else puts the address back.
        try
        {
            if (e.KeyCode == Keys.Enter)
            {
                var range = CellRange.Parse(_address.Text);
                sheet.Select(range, range.TopLeft);
            }
        }
        catch (FormatException) { }
        _view.Focus();
        Show(true);
    }
}

/// <summary>A zoom slider with its percent.</summary>
public class StratumZoomBar : Control
{
    private readonly TrackBar _slider = new() { Dock = DockStyle.Fill, Minimum = 10, Maximum = 400, TickStyle = TickStyle.None, Value = 100, AutoSize = false, SmallChange = 10, LargeChange = 25 };
    private readonly Label _percent = new() { Dock = DockStyle.Right, Width = 44, TextAlign = ContentAlignment.MiddleRight, Text = "100%" };

    public StratumZoomBar()
    {
        Height = 22;
        Controls.Add(_slider);
        Controls.Add(_percent);
        _slider.ValueChanged += (_, _) => { _percent.Text = _slider.Value + "%"; ValueChanged?.Invoke(this, EventArgs.Empty); };
    }

    public int Value { get => _slider.Value; set => _slider.Value = Math.Max(_slider.Minimum, Math.Min(_slider.Maximum, value)); }

    public event EventHandler? ValueChanged;
}

public static class SpreadsheetRibbon
{
    /// <summary>Adds the view's own page to the ribbon, its zoom and the renaming of the sheet shown, and returns it.</summary>
    public static StratumRibbonPage AddTo(StratumRibbon ribbon, StratumSheetView view, string text)
    {
        var page = new StratumRibbonPage { Text = text };
        var zoom = page.AddGroup("Zoom");
        zoom.AddButton("Zoom In", (_, _) => view.Zoom += 10, false).ImageName = "zoom-in";
        zoom.AddButton("Zoom Out", (_, _) => view.Zoom -= 10, false).ImageName = "zoom-out";
        zoom.AddButton("100%", (_, _) => view.Zoom = 100, false).ImageName = "zoom-100";
        var sheet = page.AddGroup("Sheet");
        sheet.AddButton("Rename Sheet", (_, _) => { if (view.Workbook?.ActiveSheet is { } shown) view.BeginRename(shown); }, false).ImageName = "rename";
        ribbon.Pages.Add(page);
        return page;
    }
}
