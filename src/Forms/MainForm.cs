/*
 * Main logbook window: the constructor builds the ribbon, status bar, zoom, formula bar, calendar
 * panel and grids from the saved settings, then sets up checks, navigation, tooltips and
 * backstage. Checks are debounced by a timer. Each run reads one month from the open workbook per
 * odometer entry, passes them to LogbookChecks, and shows the findings in a grid, a navigation
 * item and a ribbon button. Double-clicking a finding jumps to its odometer row or its month
 * sheet. Navigation items carry their grid in Tag, and selecting one shows that grid alone and
 * stores its name in the settings.
 */
using Stratumworx.UI;
using Stratumworx.UI.Grid;
using Stratumworx.Sheets;
using StratumReports.WinForms;
using SARSLogbook.BusinessObjects;
using SARSLogbook.Data;
using System.Xml.Linq;
using SARSLogbook.Logic;
using SARSLogbook.Sheets;

namespace SARSLogbook.Forms;
public sealed partial class MainForm : StratumRibbonForm
{
    /// <summary>Where the logbook is kept.</summary>
    ILogbookStore _db;
    /// <summary>
    /// Read at startup for density, zoom, scroll bar width, collapsed panels and the last list;
    /// grid layouts, navigation collapse and the chosen list are written back into it as they
    /// change.
    /// </summary>
    readonly AppSettings _settings;
    /// <summary>
    /// One entry per month: RunChecks and BuildSummary ask _logbook to read a month for each entry
    /// and drop any read that is not a LogbookMonth.
    /// </summary>
    List<Odometer> _odometers = [];
    List<Client> _clients = [];
    List<ExcludedDate> _excluded = [];

    bool _fittingSplit;

    /// <summary>
    /// RunChecks, BuildSummary and Loaded all need this to be non-null before they do any work.
    /// </summary>
    LogbookSheet? _logbook;

    /// <summary>True while a read is afoot.</summary>
    bool _busy;

    /// <summary>
    /// The tax year is worked out from this workbook's sheet names; while it is null there is no
    /// tax year, no checks and no summary.
    /// </summary>
    Workbook? _book;
    ReportViewerControl? _printView;

    /// <summary>Every query about the year the logbook is open on.</summary>
    readonly StratumGrid _gridChecks = new() { Dock = DockStyle.Fill, Name = "_gridChecks", Visible = false };
    readonly StratumRibbonButton _btnChecks = new("Checks") { ImageName = "checklist", Large = false };
    readonly StratumRibbonButton _btnSummary = new("Summary") { ImageName = "chart-change-layout", Large = false };
    StratumNavItem _navChecks = null!;
    /// <summary>
    /// Replaced as a whole on each RunChecks and used directly as the checks grid's DataSource; it
    /// is empty when there is no tax year or no logbook.
    /// </summary>
    List<CheckFinding> _findings = [];

    /// <summary>Runs the checks a short time after the last change: so that typing in the grids doesn't read the whole book on every keystroke.</summary>
    readonly System.Windows.Forms.Timer _checkTimer = new() { Interval = 400 };

    StratumNavItem _navOdometer = null!, _navClients = null!, _navExcluded = null!, _navTrips = null!;

    readonly StratumZoomBar _zoom;

    readonly Dictionary<string, string> _designedLayouts = [];
    readonly StratumFormulaBar _formulaBar;
    bool _syncing;

    readonly Dictionary<StratumBackstageItem, StratumRibbonButton> _fileCommands = [];

    StratumGrid _recentGrid = null!;
    StratumLabel _recentEmpty = null!;
    StratumLabel _aboutText = null!;

    readonly Dictionary<StratumRibbonItem, (string Title, string Text, string Keys)> _tips = [];


    /// <summary>True while the Print page is showing.</summary>
    bool _printShowing;

    /// <summary>
    /// ShowSummary sets this to Summary before it opens or refreshes the print pages.
    /// </summary>
    PrintWhat _printWhat;
    StratumRibbonButton _btnPrintMonth = null!, _btnPrintBook = null!, _btnPrintSummary = null!;

    bool _loaded;

    public const int MinSheetWidth = 360;
    public const int MinListWidth = 300;

    LogbookSafety? _safety;

    readonly System.Windows.Forms.Timer _autosave = new();
    DateTime? _autosavedAt, _savedAt;

    readonly StratumRibbonButton _btnQuickTrip;
    DateTime? _calendarMonth;

    System.ComponentModel.IContainer components = null!;
    StratumRibbonPage _pageLogbook = null!;
    StratumRibbonGroup _groupYear = null!;
    StratumRibbonButton _btnCreate = null!;
    StratumRibbonGroup _groupMonth = null!;
    StratumRibbonButton _btnAddMonth = null!;
    StratumRibbonButton _btnDeleteMonths = null!;
    StratumRibbonButton _btnComplete = null!;
    StratumRibbonGroup _groupTrips = null!;
    StratumRibbonButton _btnAddTrip = null!;
    StratumRibbonButton _btnShuffle = null!;
    StratumRibbonGroup _groupFigures = null!;
    StratumRibbonText _txtMonth = null!;
    StratumRibbonText _txtBusiness = null!;
    StratumRibbonText _txtRemaining = null!;
    StratumRibbonPage _pageData = null!;
    StratumRibbonGroup _groupOdometer = null!;
    StratumRibbonButton _btnImportReadings = null!;
    StratumRibbonGroup _groupClients = null!;
    StratumRibbonButton _btnAddClient = null!;
    StratumRibbonButton _btnDeleteClients = null!;
    StratumRibbonButton _btnImportClients = null!;
    StratumRibbonGroup _groupExcluded = null!;
    StratumRibbonButton _btnHolidays = null!;
    StratumRibbonButton _btnAddExcluded = null!;
    StratumRibbonButton _btnDeleteExcluded = null!;
    StratumRibbonPage _pageView = null!;
    StratumRibbonGroup _groupView = null!;
    StratumRibbonButton _btnTheme = null!;
    StratumRibbonGroup _groupPanes = null!;
    StratumRibbonToggle _tglNavigation = null!;
    StratumRibbonToggle _tglCalendar = null!;
    StratumRibbonButton _btnResetLayout = null!;
    StratumRibbonPage _pageMonthTools = null!;
    StratumRibbonGroup _groupMonthTools = null!;
    StratumRibbonButton _btnToolAddTrip = null!;
    StratumRibbonButton _btnToolShuffle = null!;
    StratumRibbonButton _btnToolSortDates = null!;
    StratumRibbonButton _btnSortDates = null!;
    StratumRibbonButton _btnToolComplete = null!;
    StratumRibbonButton _btnToolExportPdf = null!;
    StratumRibbonButton _btnSave = null!;
    StratumRibbonButton _btnSaveAs = null!;
    StratumRibbonButton _btnExportPdf = null!;
    StratumRibbonButton _btnPrint = null!;
    StratumRibbonButton _btnOpen = null!;
    StratumRibbonButton _btnNewLogbook = null!;
    StratumStatusBar _status = null!;
    StratumStatusPanel _statusText = null!;
    StratumStatusPanel _statusSelection = null!;
    StratumStatusPanel _statusSave = null!;
    StratumStatusPanel _statusWorkbook = null!;
    StratumStatusPanel _statusTaxYear = null!;
    StratumStatusPanel _statusDb = null!;
    StratumNavBar _nav = null!;
    SplitContainer _split = null!;
    StratumPanel _lists = null!;
    StratumGrid _gridOdometer = null!;
    StratumGridColumn _colOdoMonth = null!;
    StratumGridColumn _colOdoOpening = null!;
    StratumGridColumn _colOdoClosing = null!;
    StratumGridColumn _colOdoTotal = null!;
    StratumGridColumn _colOdoBusiness = null!;
    StratumGridColumn _colOdoSheet = null!;
    StratumGrid _gridClients = null!;
    StratumGridColumn _colClientOrigin = null!;
    StratumGridColumn _colClientName = null!;
    StratumGridColumn _colClientDistance = null!;
    StratumGridColumn _colClientReturnTo = null!;
    StratumGridColumn _colClientReturnDistance = null!;
    StratumGridColumn _colClientUse = null!;
    StratumGridColumn _colClientRoundTrip = null!;
    StratumGridColumn _colClientTripThere = null!;
    StratumGridColumn _colClientTripBack = null!;
    StratumGrid _gridExcluded = null!;
    StratumGridColumn _colExDate = null!;
    StratumGridColumn _colExReason = null!;
    StratumGrid _gridTrips = null!;
    StratumGridColumn _colTripDate = null!;
    StratumGridColumn _colTripOpening = null!;
    StratumGridColumn _colTripClosing = null!;
    StratumGridColumn _colTripBusiness = null!;
    StratumGridColumn _colTripFrom = null!;
    StratumGridColumn _colTripTo = null!;
    StratumGridColumn _colTripReason = null!;
    StratumSheetView _sheet = null!;
    StratumPanel _side = null!;
    StratumLabel _calendarHint = null!;
    StratumCalendar _calendar = null!;

    #region Startup

    /// <summary>
    /// Loads the settings itself and hands them to the full constructor.
    /// </summary>
    public MainForm(ILogbookStore db) : this(db, AppSettings.Load()) { }

    public MainForm(ILogbookStore db, AppSettings settings)
    {
        // This is set before InitializeComponent creates the controls; a setting that is not a
        // StratumDensity name falls back to the enum's zero value.
        StratumTheme.Density = Enum.TryParse<StratumDensity>(settings.Density, out var d) ? d : default;
        InitializeComponent();
        _db = db;
        _settings = settings;

        Text = AppInfo.Title;
        // If the resource is missing, the window keeps its default icon.
        using (var ico = typeof(MainForm).Assembly.GetManifestResourceStream("SARSLogbook.app.ico")) if (ico != null) Icon = new Icon(ico);

        _statusDb.Text = _db.Describe();

        // Created here rather than with the other ribbon items, and inserted first in the Clients
        // group.
        _btnQuickTrip = new StratumRibbonButton { Text = "Quick Trip…", ImageName = "geo-point-maps", Large = true };
        _btnQuickTrip.Click += QuickTrip_Click;
        _groupClients.Items.Insert(0, _btnQuickTrip);

        // A read-only tick column bound to InBook; VisibleIndex 6 is zero-based, so it comes after
        // the six designed odometer columns.
        _gridOdometer.Columns.Add(new StratumGridColumn("InBook")
        {
            Caption = "In book", AllowEdit = false, Width = 64, VisibleIndex = 6,
            Editor = GridEditorKind.CheckBox,
            ToolTip = "Ticked when the workbook has this month's sheet",
        });

        // Every time the driver changes a grid's layout, keep it: so that it can be put back at the next startup.
        foreach (var (grid, name) in Grids())
            grid.LayoutChanged += (_, _) => _settings.GridLayouts[name] = grid.SaveLayout();

        // The three buttons on the quick access bar.
        AddQuickAccess(_btnSave);
        AddQuickAccess(_btnExportPdf);
        AddQuickAccess(_btnPrint);

        // The zoom slider lives at the status bar's right.
        _zoom = new StratumZoomBar { Dock = DockStyle.Right, Width = LogicalToDeviceUnits(200), Value = _settings.Zoom };
        _status.Controls.Add(_zoom);
        // The sheet takes its zoom from the bar before either ZoomChanged handler is attached, so
        // this first setting raises neither handler.
        _sheet.Zoom = _zoom.Value;
        _zoom.ValueChanged += Zoom_ValueChanged;
        _sheet.ZoomChanged += Sheet_ZoomChanged;
        // Set before its handler is attached, as with the zoom, so the saved width is not handled
        // as a change by the driver.
        _sheet.ScrollBarWidth = _settings.ScrollBarWidth;
        _sheet.ScrollBarWidthChanged += Sheet_ScrollBarWidthChanged;

        _formulaBar = new StratumFormulaBar { Dock = DockStyle.Top, SheetView = _sheet };
        _split.Panel2.Controls.Add(_formulaBar);

        _gridOdometer.FocusedRowChanged += GridOdometer_FocusedRowChanged;

        // Returns a reason only when the sheet name parses as a month, and null for every other
        // sheet.
        _sheet.WhyNotRename = s => LogbookMonth.TryParseSheetName(s.Name, out _)
            ? $"\"{s.Name}\" is a month sheet. The logbook finds each month by its sheet name, so month sheets can't be renamed." : null;
        // The page is removed and then reinserted at the View page's index, which is found after
        // the removal, so the Sheet page ends up just before View.
        var spreadsheet = SpreadsheetRibbon.AddTo(Ribbon, _sheet, "Sheet");
        Ribbon.Pages.Remove(spreadsheet);
        Ribbon.Pages.Insert(Ribbon.Pages.IndexOf(_pageView), spreadsheet);

        _side.Collapsible = true;
        _side.CollapsedText = "Calendar";
        // The collapsed state is restored before CollapsedChanged is subscribed, so restoring it
        // does not run the handler.
        _side.Collapsed = _settings.CalendarCollapsed;
        _side.CollapsedChanged += Side_CollapsedChanged;
        // The toggle shows the inverse of Collapsed: it is checked while the calendar is expanded.
        Sync(() => _tglCalendar.Checked = !_side.Collapsed);

        // BuildNavigation assigns _navChecks, which RunChecks writes to, so no check run may
        // happen before both of these calls finish.
        BuildChecks();
        BuildNavigation();
        WriteToolTips();
        BuildBackstage();

        // A logbook can be dragged onto the window.
        AllowDrop = true;
        AcceptDrops(this);
    }

    #endregion

    /// <summary>
    /// Pairs each grid with the key its saved layout uses in _settings.GridLayouts.
    /// </summary>
    IEnumerable<(StratumGrid Grid, string Name)> Grids() => new (StratumGrid, string)[]
    {
        (_gridOdometer, "odometer"), (_gridClients, "clients"), (_gridExcluded, "excluded"),
        (_gridTrips, "trips"), (_gridChecks, "checks"),
    };

    #region Checks and Summary

    void BuildChecks()
    {
        _gridChecks.Columns.AddRange(new StratumGridColumn[] {
            new() { FieldName = "LevelName", Caption = "Level", Width = 64 },
            new() { FieldName = "MonthName", Caption = "Month", Width = 110 },
            new() { FieldName = "Text", Caption = "What SARS would ask", Width = 760 },
            new() { FieldName = "Level", Visible = false }, new() { FieldName = "Month", Visible = false },
            new() { FieldName = "Trip", Visible = false }, new() { FieldName = "OnOdometer", Visible = false },
        });
        // A double-click jumps to the place the finding is about.
        _gridChecks.RowDoubleClick += (_, e) => Guard(() => GoToFinding(e.RowHandle));
        _lists.Controls.Add(_gridChecks);

        _groupYear.Items.Add(_btnChecks);
        _groupYear.Items.Add(_btnSummary);
        _btnSummary.Click += (_, _) => Guard(ShowSummary);
        _btnChecks.Click += (_, _) => ShowList(_navChecks);

        // The timer stops on its first tick, so it fires once per restart.
        _checkTimer.Tick += (_, _) => { _checkTimer.Stop(); RunChecks(); };
    }

    /// <summary>
    /// Each call restarts the 400 ms wait, so changes at 0, 300 and 600 ms give a single check run
    /// at about 1000 ms.
    /// </summary>
    void ChecksLater() { _checkTimer.Stop(); _checkTimer.Start(); }

    internal void RunChecks()
    {
        // Stopping here also cancels a pending delayed run when this is called directly.
        _checkTimer.Stop();
        var year = _book == null ? null : TaxYear.OfSheets(_book.Sheets.Select(s => s.Name));
        if (year == null || _logbook == null)
        {
            _findings = [];
        }
        else
        {
            // OfType drops nulls and any other type, so months that cannot be read are simply left
            // out of the checks.
            var months = _odometers.Select(o => _logbook.Read(o)).OfType<LogbookMonth>().ToList();
            // Today's date is passed in, so the same book can give different findings on different
            // days.
            _findings = LogbookChecks.Run(year.Value, _odometers, months, _excluded, DateTime.Today);
        }

        _gridChecks.DataSource = _findings;
        // Everything that is not an Error counts as a query: 5 findings with 2 errors give 3
        // queries.
        var errors = _findings.Count(f => f.Level == CheckLevel.Error);
        var queries = _findings.Count - errors;

        _navChecks.Count = _findings.Count;
        // OfType drops the null part, so with only errors or only queries a single part is shown;
        // the Replace turns any "querys" in Count's text into "queries".
        _navChecks.Summary = year == null ? "No tax year yet" : _findings.Count == 0 ? "Nothing SARS would query"
            : string.Join(", ", new[] { errors > 0 ? Count(errors, "error") : null, queries > 0 ? Count(queries, "query").Replace("querys", "queries") : null }.OfType<string>());
        _btnChecks.Text = _findings.Count > 0 ? $"Checks ({_findings.Count})" : "Checks";
        // Queries alone do not badge the button; only errors do.
        _btnChecks.Badge = errors > 0 ? StratumBadge.Error : StratumBadge.None;
    }

    /// <summary>
    /// The findings of the latest run, as shown in the checks grid.
    /// </summary>
    internal IReadOnlyList<CheckFinding> Findings => _findings;

    internal void ShowSummary()
    {
        // BuildSummary returns null when there is no logbook, no book or no tax year.
        if (BuildSummary() == null) { Info("The logbook has no month sheets yet: create a month first."); return; }

        _printWhat = PrintWhat.Summary;
        // If the Print page is already open, only its pages are rebuilt; otherwise the page is
        // opened.
        if (_printShowing) ShowPrintPages(); else ShowPrint(showing: true);
        if (_book != null && TaxYear.OfSheets(_book.Sheets.Select(s => s.Name)) is { } year)
            Status("Summary of " + TaxYear.NameOf(year) + ": print it, or save it as a PDF. It is not added to the book.");
    }

    /// <summary>
    /// Builds a separate summary worksheet from every readable month, stamped with the current
    /// time; it is returned, not added to _book.
    /// </summary>
    Worksheet? BuildSummary()
    {
        if (_logbook == null || _book == null) return null;
        if (TaxYear.OfSheets(_book.Sheets.Select(s => s.Name)) is not { } year) return null;
        var months = _odometers.Select(o => _logbook.Read(o)).OfType<LogbookMonth>().ToList();
        return LogbookSheet.BuildSummary(year, months, DateTime.Now);
    }

    internal void GoToFinding(int rowHandle)
    {
        // Does nothing for a row handle that has no finding behind it.
        if (_gridChecks.GetRow(rowHandle) is not CheckFinding f) return;

        // A finding on the odometer, or on a month with no sheet, is shown on the odometer grid.
        if (f.OnOdometer || _book?[f.MonthName] == null)
        {
            ShowList(_navOdometer);
            // Searches the rows one by one and focuses the first whose month matches; if none
            // matches, the focused row is left as it was.
            for (int i = 0; i < _gridOdometer.RowCount; i++)
                if (_gridOdometer.GetRow(i) is Odometer o && o.Month == f.Month) { _gridOdometer.FocusedRowHandle = i; break; }
            _gridOdometer.Focus();
            return;
        }

        // _book cannot be null here: when it is null, _book?[...] is null and the branch above has
        // already returned. The sheet named f.MonthName therefore exists.
        _book.Activate(f.MonthName);
        // A finding tied to a trip goes to that leg; otherwise the month sheet is simply focused.
        if (f.Trip is { } leg) GoToLeg(leg);
        else _sheet.Focus();
    }

    #endregion

    #region Navigation

    void BuildNavigation()
    {
        var lists = _nav.AddGroup("Lists");
        _navOdometer = lists.Add("Odometer", image: StratumImages.Get("chart-gauge", 20));
        _navClients = lists.Add("Clients", image: StratumImages.Get("users", 20));
        _navExcluded = lists.Add("Excluded Dates", image: StratumImages.Get("no-date", 20));
        _navTrips = lists.Add("Trips", image: StratumImages.Get("car", 20));
        // ShowList shows whatever control an item holds in Tag and hides the controls of every
        // other item.
        _navOdometer.Tag = _gridOdometer;
        _navClients.Tag = _gridClients;
        _navExcluded.Tag = _gridExcluded;
        _navTrips.Tag = _gridTrips;

        var insights = _nav.AddGroup("This year");
        _navChecks = insights.Add("Checks", image: StratumImages.Get("checklist", 20));
        _navChecks.Tag = _gridChecks;

        _nav.Collapsed = _settings.NavigationCollapsed;
        // Written back as soon as the driver collapses or expands the bar.
        _nav.CollapsedChanged += (_, _) => _settings.NavigationCollapsed = _nav.Collapsed;

        _nav.Visible = !_settings.NavigationHidden;
        Sync(() => _tglNavigation.Checked = !_settings.NavigationHidden);

        // An unknown or empty saved name matches no item, so the Odometer list is shown.
        var page = _nav.AllItems.FirstOrDefault(i => ListName(i) == _settings.List) ?? _navOdometer;
        ShowList(page);
    }

    /// <summary>
    /// Any item not named here, the Odometer item included, maps to "odometer".
    /// </summary>
    string ListName(StratumNavItem item) =>
        item == _navClients ? "clients" : item == _navExcluded ? "excluded" : item == _navTrips ? "trips" : item == _navChecks ? "checks" : "odometer";

    void ShowList(StratumNavItem item)
    {
        // Selecting the item returns at once, and the grids are swapped only once it is selected;
        // Nav_SelectedItemChanged calls back here with the new selection.
        if (_nav.SelectedItem != item) { _nav.SelectedItem = item; return; }
        foreach (var navItem in _nav.AllItems)
            if (navItem.Tag is Control c) c.Visible = navItem == item;
        // Stored so that the next startup reopens the same list.
        _settings.List = ListName(item);
    }

    private void Nav_SelectedItemChanged(object sender, EventArgs e)
    {
        if (_nav.SelectedItem is { } item) ShowList(item);
        UpdateCaptions();
    }

    /// <summary>
    /// Empty when nothing is selected in the navigation bar.
    /// </summary>
    internal string ListShown => _nav.SelectedItem is { } item ? ListName(item) : "";
    /// <summary>
    /// False while a read is in progress, even when a logbook and a workbook are both open.
    /// </summary>
    internal bool Loaded => _logbook != null && !_busy && _book != null;
    internal StratumNavBar Navigation => _nav;

    internal StratumGrid ClientsGrid => _gridClients;
    internal StratumGrid OdometerGrid => _gridOdometer;
    internal StratumRibbonPage MonthToolsPage => _pageMonthTools;
    internal StratumRibbonToggle NavigationToggle => _tglNavigation;

    #endregion
}
