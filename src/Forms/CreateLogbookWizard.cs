using SARSLogbook.BusinessObjects;
using SARSLogbook.Logic;
using Stratumworx.UI;
using Stratumworx.UI.Grid;

namespace SARSLogbook.Forms;

/// <summary>
/// Creates the year's logbooks: pick months, clients and holidays, then watch the plan
/// build. Nothing is written until the final step is confirmed, so it can be walked away
/// from at any point.
/// </summary>
public sealed class CreateLogbookWizard : StratumForm
{
    private readonly IReadOnlyList<Odometer> _odometers;
    private readonly IReadOnlyList<Client> _clients;
    private readonly IReadOnlyList<ExcludedDate> _excluded;
    private readonly IReadOnlyCollection<string> _sheets;

    private readonly StratumCombo _year;
    private readonly StratumGrid _months;
    private readonly StratumGrid _clientGrid;
    private readonly StratumGrid _days;
    private readonly StratumGrid _preview;
    private readonly StratumLabel _heading;
    private readonly StratumLabel _hint;
    private readonly Panel _body;
    private readonly StratumButton _back, _next, _again, _cancel;

    private int _step;
    private List<MonthRow> _monthRows = [];
    private List<ClientRow> _clientRows = [];
    private List<DayRow> _dayRows = [];

    /// <summary>The plans chosen, one per month.</summary>
    public List<LogbookMonth> Plans { get; private set; } = [];

    /// <summary>The odometer readings to write: the chosen months, with their distances.</summary>
    public List<Odometer> Months => _monthRows.Where(r => r.Use).Select(r => r.Odometer).ToList();

    /// <summary>
    /// ToString supplies the text the combo shows for each year.
    /// </summary>
    private sealed record YearItem(DateTime Start)
    {
        public override string ToString() => TaxYear.NameOf(Start);
    }

    /// <summary>The tax year whose months are arranged.</summary>
    private DateTime Year => (_year.SelectedItem as YearItem)?.Start ?? DateTime.Today;

    public CreateLogbookWizard(IReadOnlyList<Odometer> odometers, IReadOnlyList<Client> clients,
        IReadOnlyList<ExcludedDate> excluded, IReadOnlyCollection<string> sheets,
        IReadOnlyCollection<Odometer> selected, DateTime? taxYear)
    {
        _odometers = odometers;
        _clients = clients;
        _excluded = excluded;
        _sheets = sheets;

        Text = "Create logbooks";
        ClientSize = new System.Drawing.Size(820, 600);
        StartPosition = FormStartPosition.CenterParent;

        _heading = new StratumLabel { Dock = DockStyle.Top, Height = 34, Text = "", Padding = new Padding(0, 8, 0, 0) };

        var header = new FlowLayoutPanel { Dock = DockStyle.Top, Height = 40 };
        header.Controls.Add(new StratumLabel { Text = "Tax year", AutoSize = true, Padding = new Padding(0, 6, 6, 0) });

        // Only years with readings and not already written are offered, newest first.
        var years = odometers.Where(o => o.TotalKM > 0)
            .Select(o => TaxYear.StartOf(o.Month)).Distinct()
            .Where(y => !sheets.Contains(LogbookMonth.SheetNameFor(y)))
            .OrderByDescending(y => y).ToArray();
        // The handler is attached after DataSource is set, so the first selection does not fire
        // it. The constructor calls FillYear itself instead.
        _year = new StratumCombo { Width = 120, DataSource = years.Select(y => new YearItem(y)).ToArray() };
        // Changing the year throws away the ticks. With an empty selection, FillYear ticks every
        // month with kilometres that has no sheet yet.
        _year.SelectedIndexChanged += (_, __) => FillYear([]);
        header.Controls.Add(_year);

        _months = Grid(true);
        _clientGrid = Grid(true);
        _days = Grid(true);
        _preview = Grid(false);

        _hint = new StratumLabel { Dock = DockStyle.Bottom, Height = 48, Padding = new Padding(0, 4, 0, 0) };
        _body = new Panel { Dock = DockStyle.Fill };

        var nav = new StratumToolBar { Dock = DockStyle.Bottom, Floating = false };
        // Cancel closes the form without anything having been written.
        _cancel = new StratumButton { Text = "Cancel", DialogResult = DialogResult.Cancel };
        var spacer = new StratumToolBarButton { CssClass = "right" };
        _back = new StratumButton { Text = "Back", Enabled = false };
        _back.Click += (_, __) => Go(_step - 1);
        _next = new StratumButton { Text = "Next", Default = true };
        // On the last page Next becomes Create, which finishes the wizard.
        _next.Click += (_, __) => { if (_step < 3) Go(_step + 1); else Finish(); };
        _again = new StratumButton { Text = "Preview again" };
        _again.Click += (_, __) => PlanAll();
        nav.AddButtons(_cancel, spacer, _back, _again, _next);

        // Docking is laid out from the last control added to the first. The header and heading
        // take the top, nav and hint take the bottom, and _body fills what is left. Adding _body
        // first is what makes this work.
        Controls.Add(_body);
        Controls.Add(_hint);
        Controls.Add(nav);
        Controls.Add(_heading);
        Controls.Add(header);
        AcceptButton = _next;
        CancelButton = _cancel;

        // The open tax year is chosen when it is offered, and the months selected in the odometer
        // list are ticked.
        if (taxYear is { } open && Array.IndexOf(years, open) is var at and >= 0 && at < _year.Items.Count)
            _year.SelectedIndex = at;
        FillYear(selected);
        Go(0);
    }

    /// <summary>
    /// Fills every page from the rows, and ticks the months that were suggested.
    /// </summary>
    private void FillYear(IReadOnlyCollection<Odometer> selected)
    {
        // If no year is listed, Year falls back to today's date. The window is then the twelve
        // months from today.
        var start = Year;
        // The window runs from start for twelve months, with the end excluded.
        _monthRows = _odometers
            .Where(o => o.Month >= start && o.Month < start.AddMonths(12))
            .OrderBy(o => o.Month)
            .Select(o => new MonthRow
            {
                Odometer = o,
                // Suggested: the ones asked for, or else the ones not already written.
                Use = o.TotalKM > 0 && (selected.Count > 0 ? selected.Contains(o) : !_sheets.Contains(o.SheetName)),
                Note = o.TotalKM <= 0 ? "No kilometres: left out" : _sheets.Contains(o.SheetName) ? "Has a sheet: replaced if ticked" : "",
            })
            .ToList();
        _months.DataSource = _monthRows;

        // Only business clients with visits and a known distance are offered: a private
        // client has no place in a business logbook, and a client without a distance
        // cannot be planned at all.
        _clientRows = _clients
            .Where(c => c.Use && c.TotalTripDistance > 0 && !string.IsNullOrWhiteSpace(c.Name))
            .OrderBy(c => c.Name)
            .Select(c => new ClientRow { Client = c, Use = c.Use })
            .ToList();
        _clientGrid.DataSource = _clientRows;

        // Year's holidays and other dates kept free of trips.
        _dayRows = _excluded
            .Where(d => d.ExDate >= start && d.ExDate < start.AddMonths(12))
            .OrderBy(d => d.ExDate)
            .Select(d => new DayRow { Day = d })
            .ToList();
        _days.DataSource = _dayRows;
    }

    /// <summary>
    /// A null format or caption becomes an empty string. Columns made here cannot be edited.
    /// </summary>
    internal static StratumGridColumn Column(string field, int width, string? format = null, string? caption = null) =>
        new() { FieldName = field, Width = width, FormatString = format ?? "", AllowEdit = false, Caption = caption ?? "" };

    /// <summary>
    /// One month to be filled, as a row of the grid.
    /// </summary>
    public sealed class MonthRow
    {
        [System.ComponentModel.DisplayName("Create")] public bool Use { get; set; }
        [System.ComponentModel.Browsable(false)] public Odometer Odometer { get; init; } = null!;
        [System.ComponentModel.DisplayName("Month")] public string Name => LogbookMonth.SheetNameFor(Odometer.Month);
        [System.ComponentModel.DisplayName("Opening")] public decimal Opening => Odometer.OpeningKM;
        [System.ComponentModel.DisplayName("Closing")] public decimal Closing => Odometer.ClosingKM;
        [System.ComponentModel.DisplayName("Km")] public decimal Km => Odometer.TotalKM;
        [System.ComponentModel.DisplayName("")] public string Note { get; init; } = "";
    }

    /// <summary>
    /// A client to visit, as a row of the grid.
    /// </summary>
    public sealed class ClientRow
    {
        [System.ComponentModel.DisplayName("Visit")] public bool Use { get; set; }
        [System.ComponentModel.Browsable(false)] public Client Client { get; init; } = null!;
        [System.ComponentModel.DisplayName("Client")] public string Name => Client.Name ?? "";
        [System.ComponentModel.DisplayName("From")] public string From => Client.Origin ?? "";
        [System.ComponentModel.DisplayName("Round trip km")] public decimal RoundTrip => Client.TotalTripDistance;
    }

    /// <summary>
    /// A date the plan must not use, as a row of the grid.
    /// </summary>
    public sealed class DayRow
    {
        [System.ComponentModel.Browsable(false)] public ExcludedDate Day { get; init; } = null!;
        [System.ComponentModel.DisplayName("Date")] public DateTime Date => Day.ExDate;
        [System.ComponentModel.DisplayName("Why")] public string Reason => Day.Reason ?? "";
        /// <summary>
        /// Every excluded date starts ticked, so it is kept free unless it is unticked.
        /// </summary>
        [System.ComponentModel.DisplayName("Keep free")] public bool Use { get; set; } = true;
    }

    /// <summary>
    /// The 4th page, before anything is written: how the months will look.
    /// </summary>
    public sealed class PreviewRow
    {
        [System.ComponentModel.DisplayName("Month")] public string Month { get; init; } = "";
        [System.ComponentModel.DisplayName("Km driven")] public decimal Km { get; init; }
        [System.ComponentModel.DisplayName("Business km")] public decimal Business { get; init; }
        [System.ComponentModel.DisplayName("Business %")] public string Share { get; init; } = "";
        [System.ComponentModel.DisplayName("Trips")] public int Trips { get; init; }
        [System.ComponentModel.DisplayName("")] public string Note { get; init; } = "";
    }

    private static StratumGrid Grid(bool editable) => new()
    {
        Dock = DockStyle.Fill,
        Editable = editable,
    };

    /// <summary>The step on screen: 0 to 3.</summary>
    internal int Step => _step;

    /// <summary>Moves to a step, checking each page is filled in first.</summary>
    private void Go(int step)
    {
        // Any open cell editor is closed first, because the checks below and the plan built on the
        // last page read the rows' Use flags.
        _months.CloseEditor(true); _clientGrid.CloseEditor(true); _days.CloseEditor(true);

        // These checks only block moves onto pages 2 and 3. Going back to the first page is never
        // blocked.
        if (step == 1 && !_monthRows.Any(r => r.Use && r.Km > 0))
        { _hint.Text = "Tick at least one month with kilometres."; return; }
        if (step == 2 && !_clientRows.Any(r => r.Use))
        { _hint.Text = "Tick at least one client to visit."; return; }

        // Back is disabled on step 0, and Next on step 3 calls Finish instead. The clamp keeps any
        // other value within 0 to 3.
        _step = Math.Clamp(step, 0, 3);
        _body.Controls.Clear();
        _back.Enabled = _step > 0;
        _again.Visible = _step == 3;

        switch (_step)
        {
            case 0:
                _heading.Text = "1 of 4: The tax year and its months";
                _hint.Text = "Choose the tax year, then tick the months to fill. A month with a sheet already is replaced if ticked.";
                var top = new FlowLayoutPanel { Dock = DockStyle.Top, Height = 36 };
                top.Controls.Add(new StratumLabel { Text = "Tax year", AutoSize = true, Padding = new Padding(0, 6, 6, 0) });
                // A WinForms control has only one parent, so this moves the combo out of the
                // header row.
                top.Controls.Add(_year);
                // The grid is added before the top panel so that the panel docks first and the
                // grid fills the space below it.
                _body.Controls.Add(_months); _body.Controls.Add(top);
                break;
            case 1:
                _heading.Text = "2 of 4: The clients to visit";
                _hint.Text = "Trips are planned to the business clients ticked. Only business clients are listed: private kilometres are never logged.";
                _body.Controls.Add(_clientGrid);
                break;
            case 2:
                _heading.Text = "3 of 4: The days to keep free";
                _hint.Text = $"No trip goes on a weekend or on a day ticked here ({_dayRows.Count} excluded dates in {TaxYear.NameOf(Year)}). Add or delete them on the Data tab.";
                _body.Controls.Add(_days);
                break;
            case 3:
                _heading.Text = "4 of 4: What will be written";
                _body.Controls.Add(_preview);
                PlanAll();
                break;
        }

        var n = _monthRows.Count(r => r.Use && r.Km > 0);
        _next.Text = _step >= 3 ? $"Create {n} month{(n == 1 ? "" : "s")}" : "Next";
    }

    /// <summary>Builds the plan for every chosen month from the tickboxes.</summary>
    internal void PlanAll()
    {
        // Only dates still ticked as "Keep free" reach the planner.
        var planner = new LogbookPlanner(_dayRows.Where(d => d.Use).Select(d => d.Date), null);
        var clients = _clientRows.Where(c => c.Use).Select(c => c.Client).ToList();
        // This uses the same filter as the check in Go and the count on the Create button, so the
        // button's number matches Plans.Count.
        Plans = _monthRows.Where(r => r.Use && r.Km > 0)
            .Select(r => planner.Plan(r.Odometer, clients)).ToList();

        // PreviewRows and the grid share the same list.
        _preview.DataSource = PreviewRows = Plans.Select(p => new PreviewRow
        {
            Month = p.SheetName,
            Km = p.TotalKm,
            Business = p.BusinessLogged,
            Share = p.TotalKm > 0 ? (p.BusinessLogged / p.TotalKm).ToString("P1") : "",
            Trips = p.Trips.Select(t => t.Date?.Date).Distinct().Count(),
            Note = _sheets.Contains(p.SheetName) ? "Replaces its sheet" : "",
        }).ToList();

        // This relies on Note being empty for every row that does not replace a sheet.
        var replaces = PreviewRows.Count(r => r.Note.Length > 0);
        var km = Plans.Sum(p => p.TotalKm);
        var biz = Plans.Sum(p => p.BusinessLogged);
        // The km > 0 guard is needed because dividing a decimal by zero throws.
        _hint.Text = $"{Plans.Count} month{(Plans.Count == 1 ? "" : "s")}, {biz:n0} of {km:n0} km business ({(km > 0 ? biz / km : 0):P1}). "
                     + (replaces > 0 ? $"{replaces} sheet{(replaces == 1 ? "" : "s")} already there will be replaced. " : "")
                     + "Nothing is written until you press Create; Undo takes it all back.";
    }

    /// <summary>The preview's rows, for testing.</summary>
    internal List<PreviewRow> PreviewRows { get; private set; } = [];

    /// <summary>Presses the Next button, as the tests do.</summary>
    internal void NextPage() => _next.PerformClick();

    /// <summary>
    /// Ticks one month and only that one, on the tax year it belongs to.
    /// </summary>
    internal void TickOnly(string name)
    {
        // Setting SelectedIndex raises SelectedIndexChanged, which runs FillYear and rebuilds
        // _monthRows. The ticking loop must therefore come after this. If the year is already
        // selected, no event fires and the current rows are kept.
        if (LogbookMonth.TryParseSheetName(name, out var start))
            for (var i = 0; i < _year.Items.Count; i++)
                if (_year.Items[i] is YearItem y && y.Start == TaxYear.StartOf(start))
                    _year.SelectedIndex = i;
        // Only rows whose Name matches exactly are ticked. A month with no kilometres can be
        // ticked here, but PlanAll leaves it out.
        foreach (var r in _monthRows) r.Use = r.Name == name;
        // The rows' Use flags were changed directly on the objects, so the grid is repainted to
        // show them.
        _months.Invalidate();
    }

    private void Finish()
    {
        // With no plans, Next does nothing and the dialog stays open. Setting DialogResult closes
        // a modal form.
        if (Plans.Count == 0) return;
        DialogResult = DialogResult.OK;
    }
}
