using System.Data;
using SARSLogbook.BusinessObjects;
using SARSLogbook.Data;
using SARSLogbook.Logic;
using SARSLogbook.Sheets;
using Stratumworx.Sheets;
using Stratumworx.Sheets.Xlsx;
using Stratumworx.UI;

namespace SARSLogbook.Forms;

/// <summary>The logbook's main window: the workbook's months on the sheet, a calendar of the trips, and the Ribbon.</summary>
public sealed partial class MainForm : StratumRibbonForm
{
    internal StratumCalendar Calendar => _calendar;
    /// <summary>
    /// Anything other than a List&lt;TravelRecord&gt; as the grid's data source gives a new empty
    /// list, never null.
    /// </summary>
    internal IReadOnlyList<TravelRecord> TripsShown => _gridTrips.DataSource as List<TravelRecord> ?? new List<TravelRecord>();

    /// <summary>Circle the days the month's trips fall on, each with a summary of its legs and places, and show the given month on the calendar.</summary>
    private void ShowOnCalendar(DateTime? shown, LogbookMonth month)
    {
        // The calendar only jumps when the month differs from the one last shown, so re-showing
        // the same month keeps where the user has scrolled to.
        if (shown is { } view && _calendarMonth != view)
            _calendar.DisplayMonth = view;
        // This is stored even when null, so the next non-null month always moves the calendar.
        _calendarMonth = shown;
        // Undated trips are skipped and legs are grouped by day without the time. The places are
        // the first leg's From and then each leg's To, with blanks dropped. For example, legs A→B
        // and B→C give "2 legs, A → B → C".
        IEnumerable<(DateTime Date, string Summary)> circled = month == null ? [] :
            from day in month.Trips.Where(t => t.Date is not null).GroupBy(t => t.Date!.Value.Date)
            let legs = day.ToList()
            let places = new[] { legs[0].From }.Concat(legs.Select(l => l.To)).Where(s => !string.IsNullOrWhiteSpace(s))
            select (day.Key, $"{(legs.Count == 1 ? "1 leg" : $"{legs.Count} legs")}, {string.Join(" → ", places)}");
        _calendar.CircleDates(circled);
    }

    /// <summary>Select a leg's whole row on the sheet shown and give the sheet the focus.</summary>
    private void GoToLeg(int rowHandle)
    {
        Worksheet sheet = _book?.ActiveSheet;
        if (sheet == null || rowHandle < 0) return;
        // Rows 0 and 1 are the headers, so handle 0 is row 2. The selection spans columns A to J
        // with the cursor in A.
        int row = 2 + rowHandle;
        sheet.Select(new CellRange(row, 0, row, 9), new CellAddress(row, 0));
        _sheet.Focus();
    }

    /// <summary>Write the day picked on the calendar into the selected trip date of the month shown, asking first when the day is excluded, then sort the month by date.</summary>
    private void SetLegDate(DateTime day)
    {
        if (_logbook == null || _book?.ActiveSheet is not { } sheet) return;
        CellAddress cell = sheet.ActiveCell;
        if (_logbook.ActiveMonth() is not { } month || !LogbookSheet.IsTripDateCell(sheet, cell))
        {
            Info("Select a trip's date in column A of a month's sheet first.");
            return;
        }
        if (day.Year != month.Year || day.Month != month.Month)
        {
            Info($"{day:d MMMM yyyy} is not in {LogbookMonth.SheetNameFor(month)}.");
            return;
        }
        // The same date may be excluded more than once, which would make ToDictionary throw, so
        // only the first reason per day is kept.
        Dictionary<DateTime, string> excluded = _excluded.GroupBy(d => d.ExDate.Date).ToDictionary(g => g.Key, g => g.First().Reason);
        string why = Planner().WhyNot(day, excluded);
        // A null reason means the day is not excluded, so no question is asked.
        if (why != null && !Confirm($"{day:dddd d MMMM} is {why}. Use it anyway?", "Use it")) return;
        // The cell holds the OLE Automation serial with the time dropped; 1 March 2025 is 45717.
        sheet.SetValue(cell, day.Date.ToOADate());
        // The month is refreshed here only when the sort reports false.
        if (!SortByDate(quiet: true)) RefreshMonth();
    }

    /// <summary>Whether the cell is a day a trip falls on: the month's column A below its headers.</summary>
    private static bool IsDateCell(CellAddress cell) => cell.Column == 0 && cell.Row >= 2;

    /// <summary>Open a workbook picked in the dialog, offering to save the open one first.</summary>
    private void OpenWorkbook()
    {
        using OpenFileDialog dialog = new()
        {
            Title = "Open a logbook",
            Filter = "Excel workbooks (*.xlsx)|*.xlsx|All files (*.*)|*.*",
        };
        // DefaultFolder wins over the last workbook's folder, and either is used only if it still
        // exists.
        if ((_settings.DefaultFolder ?? (_settings.WorkbookPath is not null ? Path.GetDirectoryName(_settings.WorkbookPath) : null)) is { } folder && Directory.Exists(folder))
            dialog.InitialDirectory = folder;
        if (dialog.ShowDialog(this) is not DialogResult.OK) return;
        // Saving is offered only after a file is picked, so cancelling the dialog leaves the open
        // workbook alone.
        if (!AskToSave()) return;
        Open(dialog.FileName);
    }

    private void Open(string path)
    {
        Workbook book = XlsxFile.Load(path);
        SetWorkbook(book);
        _settings.WorkbookPath = book.FilePath;
        RememberBook();
        _settings.Save();
    }

    /// <summary>Start a logbook for the tax year after the newest one the open workbook holds.</summary>
    private void NewLogbook()
    {
        if (_book is null) return;
        StartLogbook(TaxYear.NextAfter(_book.Sheets.Select(s => s.Name), DateTime.Today));
    }

    /// <summary>Start a new logbook workbook for the tax year that begins on this date, saved where the dialog says.</summary>
    private bool StartLogbook(DateTime start)
    {
        if (!AskToSave()) return false;
        // This holds a workbook path, not a folder; its directory is taken for InitialDirectory.
        string folder = _book?.FilePath ?? _settings.WorkbookPath;
        using SaveFileDialog dialog = new()
        {
            Title = "New logbook for " + TaxYear.NameOf(start),
            Filter = "Excel workbook (*.xlsx)|*.xlsx",
            FileName = TaxYear.WorkbookNameFor(folder, start),
            InitialDirectory = folder is not null ? Path.GetDirectoryName(folder) : _settings.DefaultFolder,
        };
        if (dialog.ShowDialog(this) is not DialogResult.OK) return false;
        Workbook book = Workbook.CreateNew();
        // The new workbook is on disk before it becomes the open one.
        XlsxFile.Save(book, dialog.FileName);
        FollowWorkbook(dialog.FileName, carry: true);
        SetWorkbook(book);
        _settings.WorkbookPath = book.FilePath;
        RememberBook();
        _settings.Save();
        Status($"Started {Path.GetFileName(dialog.FileName)}. Double-click a month of {TaxYear.NameOf(start)} on the Odometer tab, or select the months and Create Logbook.");
        return true;
    }

    /// <summary>Save the workbook under its own name or one the dialog picks; a .pdf name exports the sheet shown instead. A backup is kept before saving and the recovery copies are cleared after.</summary>
    private bool SaveWorkbook(bool saveAs, bool workbookOnly = false)
    {
        if (_book is null) return false;
        // A cell still being edited is committed so it is saved too.
        _sheet.CommitEdit();
        string path = _book.FilePath;
        if (saveAs || string.IsNullOrEmpty(path))
        {
            using SaveFileDialog dialog = new()
            {
                Title = "Save the logbook",
                Filter = workbookOnly
                    ? "Excel workbook (*.xlsx)|*.xlsx"
                    : "Excel workbook (*.xlsx)|*.xlsx|PDF of the sheet shown (*.pdf)|*.pdf",
                FileName = path != null ? Path.GetFileName(path) : SuggestedName(),
                InitialDirectory = path != null ? Path.GetDirectoryName(path) : _settings.WorkbookPath is { } last ? Path.GetDirectoryName(last) : null,
            };
            if (dialog.ShowDialog(this) is not DialogResult.OK) return false;
            path = dialog.FileName;
        }
        bool pdf = path.EndsWith(".pdf", StringComparison.OrdinalIgnoreCase);
        // Where only a workbook may be saved, a .pdf name is turned into .xlsx. A PDF export
        // returns before any backup or save and leaves the recovery copies in place.
        if (pdf && workbookOnly) path = Path.ChangeExtension(path, ".xlsx");
        else if (pdf)
        {
            int pages = _logbook.ExportPdf(path);
            Status($"Exported {Path.GetFileName(path)} ({Count(pages, "page")})");
            return true;
        }
        // The old path is taken before saving so that after a Save As the recovery copies under
        // both names are cleared.
        string from = _book.FilePath;
        try { Safety.Backup(path, _settings.BackupCount, DateTime.Now); }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { Status("No backup was kept: " + e.Message); }
        XlsxFile.Save(_book, path);
        FollowWorkbook(path, carry: true);
        Safety.ClearRecovery(from);
        Safety.ClearRecovery(path);
        _autosavedAt = null;
        _savedAt = DateTime.Now;
        _settings.WorkbookPath = path;
        _settings.Save();
        ShowWorkbookName();
        RememberBook();
        Status("Saved " + Path.GetFileName(path));
        return true;
    }

    /// <summary>Export the month shown as a PDF.</summary>
    private void ExportPdf()
    {
        if (_logbook is null || _book?.ActiveSheet is not { } sheet) return;
        if (!LogbookMonth.TryParseSheetName(sheet.Name, out _))
        {
            Info("Open a month's sheet first: Export PDF writes the month shown.");
            return;
        }
        string folder = _book.FilePath ?? _settings.WorkbookPath;
        using SaveFileDialog dialog = new()
        {
            Title = "Export the month as PDF",
            Filter = "PDF (*.pdf)|*.pdf",
            FileName = LogbookSheet.PdfNameFor(folder, sheet.Name),
            InitialDirectory = folder is not null ? Path.GetDirectoryName(folder) : null,
        };
        if (dialog.ShowDialog(this) is not DialogResult.OK) return;
        int pages = _logbook.ExportPdf(dialog.FileName);
        Status($"Exported {Path.GetFileName(dialog.FileName)} ({Count(pages, "page")})");
    }

    /// <summary>A file name for the tax year, March to February, that the newest odometer month falls in.</summary>
    private string SuggestedName()
    {
        DateTime recent = _odometers.LastOrDefault()?.Month ?? DateTime.Today;
        // Tax years run March to February, so January 2025 gives "Logbook March 2024-February
        // 2025.xlsx". Without odometer months, today is used.
        int start = recent.Month >= TaxYear.StartMonth ? recent.Year : recent.Year - 1;
        return $"Logbook March {start}-February {start + 1}.xlsx";
    }

    /// <summary>Run the action as Do does, with the workbook's updates held until it ends.</summary>
    private bool DoOnSheet(string what, Action action) => Do(what, () =>
    {
        // The workbook is held here so EndUpdate goes to the one BeginUpdate was called on, even
        // if the action replaces _book.
        Workbook book = _book;
        book?.BeginUpdate();
        try { action(); } finally { book?.EndUpdate(); }
    });

    private bool Do(string what, Action action)
    {
        // While another action runs, this one is refused and false is returned.
        if (_busy) return false;
        _busy = true;
        Ribbon.Enabled = false;
        UseWaitCursor = true;
        _sheet.CommitEdit();
        Status(what + "…");
        try
        {
            action();
            // "Ready" replaces the status only if the action set none of its own.
            if (_statusText.Text == what + "…") Status("Ready");
            return true;
        }
        catch (Exception ex)
        {
            Status(what + " failed");
            Error(what, ex);
            return false;
        }
        finally
        {
            // The wait cursor, Ribbon and busy flag are restored whether the action succeeded or
            // failed.
            UseWaitCursor = false;
            Ribbon.Enabled = true;
            _busy = false;
            UpdateCaptions();
        }
    }

    private async Task<bool> Do(string what, Func<Task> action)
    {
        // _busy stays set across the await, so clicks made while waiting are refused.
        if (_busy) return false;
        _busy = true;
        Ribbon.Enabled = false;
        UseWaitCursor = true;
        _sheet.CommitEdit();
        Status(what + "…");
        try
        {
            await action();
            if (_statusText.Text == what + "…") Status("Ready");
            return true;
        }
        catch (Exception ex)
        {
            Status(what + " failed");
            Error(what, ex);
            return false;
        }
        finally
        {
            UseWaitCursor = false;
            Ribbon.Enabled = true;
            _busy = false;
            UpdateCaptions();
        }
    }

    /// <summary>Run an edit; if it fails, show the error and reload everything.</summary>
    private void Guard(Action action)
    {
        try { action(); }
        catch (Exception ex) { Error("That didn't work", ex); try { ReloadAll(); } catch { } }
        UpdateCaptions();
    }

    private void Status(string text) => _statusText.Text = text;

    private static string Count(int n, string noun) => $"{n} {noun}{(n == 1 ? "" : "s")}";
    private bool Confirm(string text, string yes) => StratumMessageBox.Show(this, text, yes, MessageBoxButtons.YesNo, MessageBoxIcon.Question) is DialogResult.Yes;
    private void Info(string text) => StratumMessageBox.Show(this, text, "SARS Logbook", MessageBoxButtons.OK, MessageBoxIcon.Information);
    /// <summary>
    /// A concurrency error shows its own message without the action's name.
    /// </summary>
    private void Error(string what, Exception ex) => StratumMessageBox.Show(this, ex is DBConcurrencyException ? ex.Message : $"{what}:{Environment.NewLine}{Environment.NewLine}{ex.Message}", "SARS Logbook", MessageBoxButtons.OK, MessageBoxIcon.Error);

    protected override void Dispose(bool disposing)
    {
        // The theme's event is the whole program's: a closed window lets go of it.
        if (disposing) { components?.Dispose(); StratumTheme.Changed -= Theme_Changed; }
        base.Dispose(disposing);
    }
}
