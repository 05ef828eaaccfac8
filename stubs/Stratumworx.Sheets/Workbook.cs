// Stands in for Stratumworx.Sheets: the workbook, its sheets kept in a ClosedXML workbook.
using ClosedXML.Excel;

namespace Stratumworx.Sheets;

/// <summary>An open workbook: its sheets, the one shown, and whether it has changed since it was read or saved.</summary>
public sealed class Workbook
{
    private readonly List<Worksheet> _sheets = [];
    private int _active;
    private bool _dirty;
    private bool _stale;
    private int _updates;
    private bool _heldChanged, _heldActive, _heldDirty;
    private Worksheet? _heldSelection;

    internal Workbook(XLWorkbook xl)
    {
        Xl = xl;
        foreach (var sheet in xl.Worksheets) _sheets.Add(new Worksheet(this, sheet));
        _active = Math.Max(0, _sheets.FindIndex(s => s.Xl.TabActive));
    }

    internal XLWorkbook Xl { get; }

    /// <summary>A new book of one blank "Sheet1".</summary>
    public static Workbook CreateNew()
    {
        var xl = new XLWorkbook();
        xl.AddWorksheet("Sheet1");
        return new Workbook(xl);
    }

    public IReadOnlyList<Worksheet> Sheets => _sheets;
    public Worksheet? ActiveSheet => _sheets.Count == 0 ? null : _sheets[ActiveSheetIndex];
    public int ActiveSheetIndex => Math.Min(_active, Math.Max(0, _sheets.Count - 1));

    /// <summary>The sheet of that name, whatever its case, or null.</summary>
    public Worksheet? this[string name] => _sheets.FirstOrDefault(s => string.Equals(s.Name, name, StringComparison.OrdinalIgnoreCase));

    public string? FilePath { get; set; }
    public bool IsDirty => _dirty;

    public event EventHandler? Changed;
    public event EventHandler? ActiveSheetChanged;
    public event EventHandler? DirtyChanged;
    /// <summary>Raised with the worksheet whose selection moved as its sender.</summary>
    public event EventHandler? SelectionChanged;

    public void Activate(string name)
    {
        var index = _sheets.FindIndex(s => string.Equals(s.Name, name, StringComparison.OrdinalIgnoreCase));
        if (index < 0 || index == _active) return;
        _active = index;
        RaiseActive();
    }

    public Worksheet AddSheet(string name, int index)
    {
        index = Math.Max(0, Math.Min(index, _sheets.Count));
        var sheet = new Worksheet(this, Xl.AddWorksheet(name, index + 1));
        var active = ActiveSheet;
        _sheets.Insert(index, sheet);
        if (active != null) _active = _sheets.IndexOf(active);
        Touch();
        return sheet;
    }

    public void RemoveSheet(Worksheet sheet)
    {
        var index = _sheets.IndexOf(sheet);
        if (index < 0) return;
        var active = ActiveSheet;
        sheet.Xl.Delete();
        _sheets.RemoveAt(index);
        _active = active == sheet || active == null ? Math.Max(0, Math.Min(index, _sheets.Count - 1)) : _sheets.IndexOf(active);
        if (active == sheet) RaiseActive();
        Touch();
    }

    public void RenameSheet(Worksheet sheet, string newName)
    {
        if (sheet.Name == newName) return;
        sheet.Xl.Name = newName;
        Touch();
    }

    /// <summary>Marks the book changed, as an edit would.</summary>
    public void MarkChanged() => Touch();

    /// <summary>Runs the action with the events held until it ends.</summary>
    public void Batch(Action action)
    {
        BeginUpdate();
        try { action(); }
        finally { EndUpdate(); }
    }

    public void BeginUpdate() => _updates++;

    /// <summary>The outermost end raises what was held, once each.</summary>
    public void EndUpdate()
    {
        if (_updates == 0 || --_updates > 0) return;
        if (_heldActive) { _heldActive = false; ActiveSheetChanged?.Invoke(this, EventArgs.Empty); }
        if (_heldChanged) { _heldChanged = false; Changed?.Invoke(this, EventArgs.Empty); }
        if (_heldDirty) { _heldDirty = false; DirtyChanged?.Invoke(this, EventArgs.Empty); }
        if (_heldSelection is { } sheet) { _heldSelection = null; SelectionChanged?.Invoke(sheet, EventArgs.Empty); }
    }

    internal void Touch()
    {
        _stale = true;
        var was = _dirty;
        _dirty = true;
        if (_updates > 0) { _heldChanged = true; _heldDirty |= !was; return; }
        Changed?.Invoke(this, EventArgs.Empty);
        if (!was) DirtyChanged?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>Read or saved: nothing left unsaved.</summary>
    internal void MarkClean()
    {
        if (!_dirty) return;
        _dirty = false;
        if (_updates > 0) _heldDirty = true;
        else DirtyChanged?.Invoke(this, EventArgs.Empty);
    }

    internal void RaiseSelection(Worksheet sheet)
    {
        if (_updates > 0) _heldSelection = sheet;
        else SelectionChanged?.Invoke(sheet, EventArgs.Empty);
    }

    private void RaiseActive()
    {
        if (_updates > 0) _heldActive = true;
        else ActiveSheetChanged?.Invoke(this, EventArgs.Empty);
    }

    internal int IndexOf(Worksheet sheet) => _sheets.IndexOf(sheet);

    /// <summary>Brings every formula up to date after a change, before a value is read. ClosedXML
    /// does not follow the inputs of formulas read from a file.</summary>
    internal void Recalculate()
    {
        if (!_stale) return;
        _stale = false;
        Xl.RecalculateAllFormulas();
    }
}
