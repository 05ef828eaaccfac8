using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;
using Stratumworx.Sheets;
using Stratumworx.Sheets.Xlsx;
using Stratumworx.UI;
using StratumReports.WinForms;
using Stratumworx.UI.Grid;
using SARSLogbook.BusinessObjects;
using SARSLogbook.Data;
using SARSLogbook.Logic;
using SARSLogbook.Sheets;

namespace SARSLogbook.Forms
{
    /// <summary>
    /// The logbook application window: the Odometer, Clients and Excluded Dates
    /// lists beside the ribbon and the sheet that holds the months.
    /// </summary>
    public sealed partial class MainForm : StratumRibbonForm
    {
        /// <summary>
        /// Print is not a dialog: it turns the sheet into pages and shows them in
        /// the same window. Off puts the sheet back.
        /// </summary>
        void ShowPrint(bool showing)
        {
            if (showing)
            {
                // Without a logbook or an active sheet there is nothing to turn into pages.
                if (_logbook == null || _book?.ActiveSheet == null) return;
                // The cell still being edited goes into the pages.
                _sheet.CommitEdit();
                if (_printView == null)
                {
                    _printView = new ReportViewerControl { Dock = DockStyle.Fill, Visible = false };
                    _split.Panel2.Controls.Add(_printView);
                    // This is hooked once, when the preview is first built, so Escape never runs
                    // twice.
                    _printView.KeyDown += (_, e) => { if (e.KeyCode == Keys.Escape) ShowPrint(false); };
                    AddPrintChoices(_printView);
                }
                ShowPrintPages();
                _printView.Visible = true;
                _printView.BringToFront();
                _side.SendToBack();
                _printView.Focus();
            }
            else if (_printView != null)
            {
                _printView.Visible = false;
                _sheet.Focus();
            }

            // Without a logbook the preview is never built, so the button stays in its Print
            // state.
            _printShowing = showing && _printView != null;
            _btnPrint.Text = _printShowing ? "Close Print" : "Print…";
            _btnPrint.Checked = _printShowing;
            _tips[_btnPrint] = _printShowing
                ? ("Close Print", "Back to the sheet. Escape does the same.", "Ctrl+P")
                : ("Print", "The month as pages: preview, printer and PDF. Escape goes back to the sheet.", "Ctrl+P");
            _btnPrint.ToolTip = Tip(_tips[_btnPrint].Title, _tips[_btnPrint].Text, _tips[_btnPrint].Keys);
            _pageMonthTools.Visible = !_printShowing && _logbook?.ActiveMonth() != null;
        }

        /// <summary>The Print page's own buttons: which of the three the preview shows.</summary>
        void AddPrintChoices(ReportViewerControl view)
        {
            var page = view.Ribbon.Pages[0].AddGroup("Logbook");
            _btnPrintMonth = page.AddButton("This Month", (_, _) => Guard(() =>
            {
                _printWhat = PrintWhat.Month;
                ShowPrintPages();
            }), false);
            _btnPrintMonth.ImageName = "print-active-sheets";
            _btnPrintMonth.ToolTip = "Print the month on the sheet.";
            _btnPrintBook = page.AddButton("Whole Book", (_, _) => Guard(() =>
            {
                _printWhat = PrintWhat.Book;
                ShowPrintPages();
            }), false);
            _btnPrintBook.ImageName = "print-entire-workbook";
            _btnPrintBook.ToolTip = "Print every month in the book, in month order, the tax-year summary as the cover page.";
            _btnPrintSummary = page.AddButton("Summary", (_, _) => Guard(() =>
            {
                _printWhat = PrintWhat.Summary;
                ShowPrintPages();
            }), false);
            _btnPrintSummary.ImageName = "chart-change-layout";
            _btnPrintSummary.ToolTip = "The tax-year summary alone: each month's kilometres and business share, and a chart.";
            var close = page.AddButton("Close Print", (_, _) => ShowPrint(false), true);
            close.ImageName = "close";
            close.ToolTip = "Back to the sheet. Escape does the same.";
        }

        /// <summary>Turn the chosen pages into the preview's document.</summary>
        void ShowPrintPages()
        {
            if (_printView == null || _logbook == null) return;
            // When BuildSummary gives null, a Summary choice falls through to the month pages.
            _printView.Document = _printWhat switch
            {
                PrintWhat.Book => _logbook.PagesOfBook(BuildSummary()),
                PrintWhat.Summary when BuildSummary() is { } s => _logbook.PagesOfSummary(s),
                _ => _logbook.PagesOfActive(),
            };
            if (_btnPrintMonth != null) _btnPrintMonth.Checked = _printWhat == PrintWhat.Month;
            if (_btnPrintBook != null) _btnPrintBook.Checked = _printWhat == PrintWhat.Book;
            if (_btnPrintSummary != null) _btnPrintSummary.Checked = _printWhat == PrintWhat.Summary;
        }

        /// <summary>How many pages the preview shows, or 0 when it is hidden.</summary>
        internal int PrintPageCount => _printShowing ? _printView?.Document?.Pages.Count ?? 0 : 0;

        /// <summary>Which pages the preview is showing.</summary>
        internal PrintWhat PrintShows => _printWhat;

        // ---------- event wiring ----------

        void BtnOpen_Click(object sender, EventArgs e) => Do("Opening the workbook", OpenWorkbook);
        void BtnNewLogbook_Click(object sender, EventArgs e) => Do("Starting a new logbook", NewLogbook);
        void BtnTheme_Click(object sender, EventArgs e) => ShowThemeMenu();
        void GridOdometer_RowDoubleClick(object sender, StratumGridRowEventArgs e) => DoOnSheet("Opening the month", OpenMonth);
        void GridClients_RowDoubleClick(object sender, StratumGridRowEventArgs e) => DoOnSheet("Adding the trip", AddTrip);
        void GridTrips_RowDoubleClick(object sender, StratumGridRowEventArgs e) => GoToLeg(e.RowHandle);
        void Grid_SelectionChanged(object sender, EventArgs e) => UpdateCaptions();
        void GridOdometer_KeyDown(object sender, KeyEventArgs e) => OnOdometerKeyDown(sender, e);
        void Grid_CellValueChanged(object sender, StratumGridCellValueEventArgs e)
        {
            if (sender is StratumGrid grid) SaveEdit(grid, e.RowHandle, e.Column.FieldName);
        }

        /// <summary>Once the calendar has a handle, size the side panel to it and fit the splitter again.</summary>
        void Calendar_HandleCreated(object sender, EventArgs e)
        {
            _side.Width = _calendar.SingleMonthSize.Width + _side.Padding.Horizontal + 4 + 18;
            FitSplit();
        }

        /// <summary>A date clicked in the calendar: select its rows in the trips sheet.</summary>
        void Calendar_DateSelected(object sender, DateRangeEventArgs e)
        {
            // A ringed date already has a leg: clicking it selects those rows in
            // the sheet rather than changing it. Control-click changes the date.
            if (_calendar.IsCircled(e.Start, out _)
                && (ModifierKeys & Keys.Control) == 0 && SelectTripRows(e.Start))
                return;
            DoOnSheet("Changing the date", () => SetLegDate(e.Start));
        }

        /// <summary>The rows of the legs on <paramref name="day"/>, selected in the sheet for editing.</summary>
        internal bool SelectTripRows(DateTime day)
        {
            var sheet = _book?.ActiveSheet;
            if (sheet == null) return false;
            var legs = TripsShown;
            var indices = Enumerable.Range(0, legs.Count)
                .Where(i => legs[i].Date?.Date == day.Date).ToList();
            if (indices.Count == 0) return false;
            // Leg i of TripsShown sits on sheet row 2 + i, and the selection spans columns 0 to 9.
            // For example, legs 3 and 4 select rows 5 to 6.
            int first = 2 + indices[0], last = 2 + indices[^1];
            sheet.Select(new CellRange(first, 0, last, 9), new CellAddress(first, 0));
            _sheet.Focus();
            Status($"{day:ddd d MMM}: {(indices.Count == 1 ? "1 leg" : $"{indices.Count} legs")} selected");
            return true;
        }

        /// <summary>
        /// Remember the chosen width, but only when the user dragged it, not when
        /// <see cref="FitSplit"/> set it.
        /// </summary>
        void Split_SplitterMoved(object sender, SplitterEventArgs e)
        {
            if (_loaded && !_fittingSplit) _settings.SplitterDistance = _split.SplitterDistance;
        }

        /// <summary>The window was resized: fit the sheet between the two panels again.</summary>
        void Split_SizeChanged(object sender, EventArgs e)
        {
            if (_loaded) FitSplit();
        }

        // ---------- theme ----------

        /// <summary>The theme picker, at the mouse.</summary>
        void ShowThemeMenu() => StratumThemeGallery.Show(Cursor.Position, ApplyTheme);

        void ApplyTheme(string choice)
        {
            // An unknown or empty name falls back to the Light theme.
            if (!StratumTheme.ApplyByName(choice)) StratumTheme.Apply(StratumTheme.Light);
            SyncSheetTheme();
            // Remember it for the next launch.
            if (_settings.Theme != StratumTheme.CurrentChoice)
            {
                _settings.Theme = StratumTheme.CurrentChoice;
                _settings.Save();
            }
            Status("Theme: " + StratumTheme.CurrentChoice);
        }

        /// <summary>The sheet draws its own colours — repaint to match the theme.</summary>
        void SyncSheetTheme() => _sheet.Invalidate();

        void Theme_Changed(object? sender, EventArgs e) => SyncSheetTheme();

        // ---------- status and captions ----------

        /// <summary>
        /// Captions that say what a button acts on, and greying, with the reason,
        /// for buttons that can't act yet.
        /// </summary>
        void UpdateCaptions()
        {
            if (_tips.Count == 0) return;   // The ribbon is still being built.

            const string WhileOpening = "The logbook is still opening.";
            var months = SelectedOf<Odometer>(_gridOdometer);
            var clients = SelectedOf<Client>(_gridClients);
            var dates = SelectedOf<ExcludedDate>(_gridExcluded);
            bool open = _logbook != null;
            bool month = _logbook?.ActiveMonth() != null;

            // Create shows a count only for two or more months. The Delete buttons show one from
            // the first selected item.
            _btnCreate.Text = months.Count > 1 ? $"Create Logbook ({months.Count})" : "Create Logbook";
            SetState(_btnCreate, open, WhileOpening);
            _btnDeleteMonths.Text = months.Count > 0 ? $"Delete Months ({months.Count})" : "Delete Months";
            SetState(_btnDeleteMonths, months.Count > 0, "Select the months to delete in the Odometer list first.");
            var client = FocusedOf<Client>(_gridClients);
            _btnAddTrip.Text = !string.IsNullOrWhiteSpace(client?.Name)
                ? "Add Trip: " + Shorten(client.Name, 22) : "Add Trip";
            SetState(_btnAddTrip, client != null && open && month, !open ? WhileOpening
                : client == null ? "Select a client in the Clients list first."
                : "Show a month's sheet first: double-click a month in the Odometer list.");
            _btnDeleteClients.Text = clients.Count > 0 ? $"Delete Clients ({clients.Count})" : "Delete Clients";
            SetState(_btnDeleteClients, clients.Count > 0, "Select the clients to delete in the Clients list first.");
            _btnDeleteExcluded.Text = dates.Count > 0 ? $"Delete Dates ({dates.Count})" : "Delete Dates";
            SetState(_btnDeleteExcluded, dates.Count > 0, "Select the dates to delete in the Excluded Dates list first.");
            // The file buttons wait for the logbook to open.
            foreach (var b in new[] { _btnOpen, _btnNewLogbook, _btnSave, _btnSaveAs, _btnPrint })
                SetState(b, open, WhileOpening);
            // The month's own tools: greyed until there is a month being shown.
            const string NoMonth = "Show a month's sheet first: double-click a month in the Odometer list.";
            SetState(_btnExportPdf, open && month, !open ? WhileOpening : NoMonth);
            SetState(_btnShuffle, open && month, !open ? WhileOpening : NoMonth);
            SetState(_btnSortDates, open && month, !open ? WhileOpening : NoMonth);
            SetState(_btnComplete, open && month, !open ? WhileOpening : NoMonth);
            // The Print page's own month buttons share the captions and greying.
            foreach (var (dup, real) in MonthTools())
            {
                // The duplicates copy the real buttons after the real ones are updated above, so
                // they never lag a step behind.
                dup.Text = real.Text;
                dup.Enabled = real.Enabled;
                dup.ToolTip = real.ToolTip;
            }
        }

        public static int SplitterFor(int chosen, int splitWidth, int splitterWidth, int sideWidth)
        {
            int widest = splitWidth - splitterWidth - sideWidth - MinSheetWidth;
            // Math.Clamp throws when its maximum is below its minimum. When the window is too
            // narrow, widest drops below MinListWidth, so the Max keeps the range valid. The list
            // then keeps MinListWidth and the sheet gives way.
            return Math.Clamp(chosen, MinListWidth, Math.Max(MinListWidth, widest));
        }

        // ---------- startup ----------

        /// <summary>
        /// Give the splitter the chosen width, kept within what leaves room for
        /// the lists, the sheet and the side panel.
        /// </summary>
        void FitSplit()
        {
            // Before layout the width is zero, and fitting then would shrink the list to its
            // minimum.
            if (_split.Width <= 0) return;
            int want = SplitterFor(_settings.SplitterDistance, _split.Width, _split.SplitterWidth, _side.Width);
            // An unchanged distance is not set, so no SplitterMoved is raised for nothing.
            if (want == _split.SplitterDistance) return;
            // The flag tells Split_SplitterMoved that this move came from code, so the fitted
            // width is not saved as the user's choice. The finally clears it even when the set
            // throws.
            _fittingSplit = true;
            try { _split.SplitterDistance = want; }
            catch (Exception ex) when (ex is InvalidOperationException or ArgumentOutOfRangeException) { }
            finally { _fittingSplit = false; }
        }

        /// <summary>
        /// The result is never longer than max. With max 22, a long name keeps 21 characters plus
        /// the ellipsis.
        /// </summary>
        static string Shorten(string s, int max) => s == null ? "" : s.Length > max ? s[..(max - 1)] + "…" : s;

        protected override async void OnLoad(EventArgs e)
        {
            base.OnLoad(e);
            FitSplit();
            // This is set only after the first fit. Before it, resizes do nothing and splitter
            // moves are not saved.
            _loaded = true;
            // Fill in the lists even if the logbook can't open: the grids then show
            // empty, and the status line says why.
            try { ReloadAll(); }
            catch (Exception ex) { Error("Reading the database", ex); }
            // The lists' columns, as the designer laid them — so Restore has
            // something to go back to — and then how the user arranged them.
            foreach (var (grid, layoutKey) in Grids())
            {
                // The designer's layout is taken before the saved one is restored over it.
                // Otherwise there would be nothing to go back to.
                _designedLayouts[layoutKey] = grid.SaveLayout();
                if (_settings.GridLayouts.TryGetValue(layoutKey, out string layout))
                    grid.RestoreLayout(layout);
            }
            // The user's accent and theme choice.
            StratumTheme.UseWindowsAccent = _settings.UseWindowsAccent;
            ApplyTheme(_settings.Theme);
            // This is subscribed once, here, so the sheet repaints whenever the theme changes.
            StratumTheme.Changed += Theme_Changed;
            // The lambda reads _book each time, so the sheet logic follows every later SetWorkbook
            // without being rebuilt.
            _logbook = new LogbookSheet(() => _book);
            // A large workbook read is slow enough to appear frozen, so it loads
            // off the UI thread while the ribbon is disabled.
            _busy = true;
            Ribbon.Enabled = false;
            try
            {
                Workbook loaded;
                string path = _settings.WorkbookPath;
                if (path != null && File.Exists(path))
                {
                    try
                    {
                        Status("Opening the logbook…");
                        // The await resumes on the UI thread, so SetWorkbook below touches the
                        // controls from there.
                        loaded = await Task.Run(() => XlsxFile.Load(path));
                    }
                    // An unreadable or locked file shouldn't take the app down.
                    catch (Exception ex) when (ex is IOException or UnauthorizedAccessException
                        or InvalidDataException or InvalidOperationException or ArgumentException or FormatException)
                    { Error("Opening " + Path.GetFileName(path), ex); loaded = Workbook.CreateNew(); }
                }
                else loaded = Workbook.CreateNew();
                // This runs on every path: a failed or missing file still leaves a new, empty
                // workbook open.
                SetWorkbook(loaded);
                RememberBook();
            }
            finally
            {
                Ribbon.Enabled = true;
                _busy = false;
            }
            Status("Ready");
            UpdateCaptions();
            // This runs after the workbook is set, so the unsaved-changes check in OfferRecovery
            // sees the loaded book.
            OfferRecovery();
            StartAutosave();
            // Open on the File page if the user asked for it.
            if (_settings.StartOnFilePage && !IsDisposed) Backstage.Open();
        }

        /// <summary>Where this install keeps recovery copies and crash reports.</summary>
        LogbookSafety Safety => _safety ??= new LogbookSafety(_settings.SafetyFolder ?? LogbookSafety.DefaultRoot);

        /// <summary>Decides about an abandoned copy; a hook for the tests, which can't click a dialog.</summary>
        internal Func<RecoveryCopy, bool>? RecoverForTest { get; set; }

        /// <summary>
        /// After a crash or force-close there may be recovery copies waiting: offer
        /// to put one back. The copy is loaded with <b>FilePath</b> set to the
        /// real file, so saving it writes to that file, not to the copy.
        /// </summary>
        void OfferRecovery()
        {
            foreach (var copy in Safety.Pending())
            {
                bool open = RecoverForTest?.Invoke(copy)
                    ?? Confirm($"SARS Logbook closed before {copy.Name} was saved. A copy of it from " +
                        $"{copy.SavedAt:ddd d MMM, HH:mm} was kept.{Environment.NewLine}{Environment.NewLine}" +
                        $"Open the copy? You can then save it, or close it without saving.", "Open the copy");
                // A declined copy is cleared, so it is not offered again.
                if (!open) { Safety.ClearRecovery(copy.Original); continue; }
                // Unsaved changes are not opened over: the copy is forgotten.
                if (_book != null && _book.IsDirty) { Safety.ClearRecovery(copy.Original); continue; }
                try
                {
                    var recovered = XlsxFile.Load(copy.CopyPath);
                    // Saving then writes to the real file, not over the copy.
                    recovered.FilePath = copy.Original;
                    SetWorkbook(recovered);
                    // SetWorkbook has just set the saved time to now, because the path is set.
                    // This line must come after it, since the recovered copy was never saved in
                    // this session.
                    _savedAt = null;
                    // MarkChanged marks the book as changed, so closing asks to save and autosave
                    // keeps copying it.
                    recovered.MarkChanged();
                    ShowWorkbookName();
                    Status($"Recovered {copy.Name} as it was at {copy.SavedAt:HH:mm}: save it to keep it");
                }
                catch (Exception ex) when (ex is IOException or InvalidDataException or InvalidOperationException
                    or ArgumentException or FormatException)
                { Error("Opening the copy of " + copy.Name, ex); }
                // Only the first copy the user accepts is tried, even if opening it fails. Any
                // later copies are left as they are.
                break;   // Once at a time is plenty.
            }
        }

        /// <summary>Every few minutes, if the sheet has been changed, copy it out.</summary>
        void StartAutosave()
        {
            _autosave.Stop();
            // Unhooking first means calling this again, for example after the setting changes,
            // never adds a second handler.
            _autosave.Tick -= Autosave_Tick;
            if (_settings.AutosaveMinutes <= 0) return;   // Off.
            // For example, 5 minutes gives 300,000 ms.
            _autosave.Interval = _settings.AutosaveMinutes * 60000;
            _autosave.Tick += Autosave_Tick;
            _autosave.Start();
        }

        void Autosave_Tick(object? sender, EventArgs e) => Autosave();

        /// <summary>
        /// Copy the sheet out to the recovery folder, if it has changed and is not
        /// still loading.
        /// </summary>
        /// <remarks>
        /// The copy keeps <b>FilePath</b> on the actual file, so opening it
        /// recovers straight into the right place. Returns whether a copy was
        /// written.
        /// </remarks>
        internal bool Autosave()
        {
            // A null book fails the pattern too. During loading, nothing is copied.
            if (_book is not { IsDirty: true } || _busy) return false;   // Nothing new — and not mid-load.
            try
            {
                Safety.WriteRecovery(_book, _book.FilePath, DateTime.Now);
                // The time is recorded only after the write succeeds, so the status bar never
                // shows a copy that failed.
                _autosavedAt = DateTime.Now;
                ShowWorkbookName();
                return true;
            }
            // A failed copy is worth a status line, not a dialog.
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            { Status("The recovery copy could not be written: " + ex.Message); return false; }
        }

        /// <summary>Where the recovery copies and crash reports go.</summary>
        internal LogbookSafety SafetyFolders => Safety;

        /// <summary>Make the workbook the open one and fill every list from it.</summary>
        void SetWorkbook(Workbook book)
        {
            // Follow the book's folder, without carrying the settings along.
            FollowWorkbook(book.FilePath, carry: false);
            // The old book's events must stop reaching this window before the new book's are
            // hooked.
            if (_book != null)
            {
                _book.Changed -= Book_Changed;
                _book.ActiveSheetChanged -= Book_Changed;
                _book.DirtyChanged -= Book_DirtyChanged;
                _book.SelectionChanged -= Book_SelectionChanged;
            }
            // A new logbook takes the preview's place: the old pages are not its book's.
            ShowPrint(false);
            _book = book;
            // A book read from a file counts as saved now. A new one has never been saved.
            _savedAt = book.FilePath != null ? DateTime.Now : null;
            _sheet.Workbook = book;
            book.Changed += Book_Changed;
            book.ActiveSheetChanged += Book_Changed;
            book.DirtyChanged += Book_DirtyChanged;
            book.SelectionChanged += Book_SelectionChanged;
            MarkMonthsInBook();
            ShowWorkbookName();
            ChecksLater();
            RefreshMonth();
        }

        /// <summary>
        /// Opening a book in another folder moves the app's data to that folder:
        /// copied there when <paramref name="carry"/> is set, otherwise read from there.
        /// </summary>
        void FollowWorkbook(string? path, bool carry)
        {
            if (_db is not LogbookFile file || string.IsNullOrEmpty(path)) return;
            string? folder = Path.GetDirectoryName(Path.GetFullPath(path));
            // Both sides are made full paths and compared ignoring case. Relative and differently
            // cased forms of one folder therefore count as the same.
            if (folder == null || string.Equals(folder, Path.GetFullPath(file.Folder), StringComparison.OrdinalIgnoreCase)) return;
            _db = carry ? file.CopyTo(folder) : new LogbookFile(folder);
            _statusDb.Text = _db.Describe();
            ReloadAll();
        }

        /// <summary>The open file's name, marked if unsaved, in the title and the status bar.</summary>
        void ShowWorkbookName()
        {
            if (_book == null) return;
            string name = _book.FilePath != null ? Path.GetFileName(_book.FilePath) : "New workbook (not saved)";
            _statusWorkbook.Text = name + (_book.IsDirty ? " (changed)" : "");
            Text = Path.GetFileNameWithoutExtension(name) + (_book.IsDirty ? " (changed)" : "") + " - " + AppInfo.Title;
            // Example: saved at 14:05, then changed, with a copy at 14:20, shows "Changed since
            // 14:05 · recovery copy 14:20".
            _statusSave.Text = (_savedAt is { } saved
                ? (_book.IsDirty ? $"Changed since {saved:HH:mm}" : $"Saved {saved:HH:mm}") : "Not saved")
                + (_book.IsDirty && _autosavedAt is { } auto ? $" · recovery copy {auto:HH:mm}" : "");
            _statusSave.ForeColor = _book.IsDirty || _savedAt == null ? StratumTheme.Negative : null;
        }

        /// <summary>The tax-year reading, in the status bar.</summary>
        void ShowTaxYear()
        {
            var year = _book == null ? null : TaxYear.OfSheets(_book.Sheets.Select(s => s.Name));
            _statusTaxYear.Text = year is { } ty ? "Tax year " + TaxYear.NameOf(ty) : "No tax year yet";
        }

        /// <summary>The Excel-style panel on the sheet's selection, or empty when there is nothing numeric to total.</summary>
        internal static string SelectionTotals(Worksheet sheet)
        {
            var selection = sheet.Selection;
            // The cast to long keeps the cell count from overflowing int. For example, 100,000
            // rows × 30,000 columns is 3,000,000,000, which is more than int.MaxValue. Selections
            // over 200,000 cells show no totals at all.
            if (selection.IsSingleCell || (long)selection.RowCount * selection.ColumnCount > 200_000)
                return "";
            decimal sum = 0;
            int count = 0;
            foreach (var address in selection.Cells())
                if (sheet.GetValue(address) is double d) { sum += (decimal)d; count++; }
            // A single number shows nothing. Because count is at least 2 here, the average never
            // divides by zero.
            return count > 1 ? $"Sum {sum:n1}   Count {count}   Average {sum / count:n1}" : "";
        }

        /// <summary>Which months have a sheet in the open book: the Odometer's <see cref="Odometer.InBook"/> marks.</summary>
        void MarkMonthsInBook()
        {
            bool changed = false;
            foreach (var odometer in _odometers)
            {
                // With no book open, every month reads as not in the book.
                bool inBook = _book?[odometer.SheetName] != null;
                if (odometer.InBook != inBook) { odometer.InBook = inBook; changed = true; }
            }
            // The grid repaints only when a mark actually changed.
            if (changed) _gridOdometer.Invalidate();
        }

        /// <summary>Any change in the open book: mark the months, refresh the month and captions unless loading, and check again later.</summary>
        void Book_Changed(object? sender, EventArgs e)
        {
            MarkMonthsInBook();
            if (!_busy)
            {
                RefreshMonth();
                UpdateCaptions();
            }
            ChecksLater();
        }

        void Book_DirtyChanged(object? sender, EventArgs e) => ShowWorkbookName();

        /// <summary>Totals for the selection, and the date calendar moved to the date of a selected date cell.</summary>
        void Book_SelectionChanged(object? sender, EventArgs e)
        {
            // Selections in sheets other than the active one are ignored.
            if (sender is not Worksheet sheet || sheet != _book?.ActiveSheet) return;
            _statusSelection.Text = SelectionTotals(sheet);
            // Zero and negative serials are skipped, so an empty date cell leaves the calendar
            // where it is.
            if (IsDateCell(sheet.ActiveCell) && sheet.GetValue(sheet.ActiveCell) is double serial && serial > 0
                && CellValue.TryDate(serial, out var date)) _calendar.SetDate(date);
        }

        // ---------- closing ----------

        protected override void OnFormClosing(FormClosingEventArgs e)
        {
            // CommitEdit has to run before the IsDirty check, so a cell still being typed in
            // counts as a change.
            _settings.Save();            // The splitter position, if moved.
            _sheet.CommitEdit();         // A cell still being edited keeps its value.
            // Another handler may already have cancelled the close. In that case the user is not
            // asked.
            if (_book is { IsDirty: true } && !e.Cancel)
            {
                var answer = StratumMessageBox.Show(this, "Save the changes to the logbook?",
                    "SARS Logbook", MessageBoxButtons.YesNoCancel, MessageBoxIcon.Question, MessageBoxDefaultButton.Button1);
                if (answer == DialogResult.Cancel) { e.Cancel = true; return; }
                // A failed save must not close over it either.
                if (answer == DialogResult.Yes && !Do("Saving", () => SaveWorkbook(false, false)))
                    { e.Cancel = true; return; }
                // Do can report success while the book is still changed. Closing then would lose
                // the changes, so the window stays open.
                if (answer == DialogResult.Yes && _book.IsDirty) { e.Cancel = true; return; }
            }
            // A saved, closed book has no recovery copy left to offer.
            if (!e.Cancel && _book != null) Safety.ClearRecovery(_book.FilePath);
            // After the copy is cleared, a late tick must not write a new one. A window that stays
            // open keeps its recovery copies.
            if (!e.Cancel) _autosave.Stop();
            base.OnFormClosing(e);
        }
    }
}
