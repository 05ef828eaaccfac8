using System.ComponentModel;
using SARSLogbook.BusinessObjects;
using SARSLogbook.Logic;
using Stratumworx.UI;
using Stratumworx.UI.Grid;

namespace SARSLogbook.Forms;

/// <summary>
/// Lets the user look over a change before it becomes a file:
/// the month as it stands beside the month as it would come out,
/// the distance that stays where it is, the dates that move and
/// the ones that do not. Used after a re-arrangement, or when the
/// method is changed, so the user sees the whole price first.
/// </summary>
public sealed class ChangePreviewDialog : StratumForm
{
    private readonly Func<Plan?> _again;
    private readonly Func<Plan, string> _verb;
    private readonly bool _allowNoMove;
    private readonly StratumGrid _grid;
    private readonly StratumLabel _summary;
    private readonly StratumButton _ok;
    private readonly StratumButton _againButton;
    private readonly StratumButton _cancel;

    /// <param name="title">The window's title.</param>
    /// <param name="plan">The arrangement shown first.</param>
    /// <param name="again">Another arrangement, or null when none fits.</param>
    /// <param name="verb">What the OK button says for a plan.</param>
    /// <param name="allowNoMove">Whether a plan that moves nothing may be accepted.</param>
    public ChangePreviewDialog(string title, Plan plan, Func<Plan?> again, Func<Plan, string> verb, bool allowNoMove)
    {
        _again = again;
        _verb = verb;
        _allowNoMove = allowNoMove;
        Text = title;
        StartPosition = FormStartPosition.CenterParent;
        MinimizeBox = false;
        ClientSize = new System.Drawing.Size(720, 480);

        _summary = new StratumLabel { Dock = DockStyle.Top, Height = 48, Padding = new Padding(10, 10, 10, 0) };
        _grid = new StratumGrid { Dock = DockStyle.Fill };
        _ok = new StratumButton { Dock = DockStyle.Right, Width = 200, DialogResult = DialogResult.OK };
        _againButton = new StratumButton { Text = "Shuffle again", Dock = DockStyle.Left, Width = 140 };
        _againButton.Click += OnAgainClick;
        _cancel = new StratumButton { Text = "Cancel", Dock = DockStyle.Right, Width = 100, DialogResult = DialogResult.Cancel };
        // Docking lays out the last added first, so Cancel takes the far right and OK sits beside it.
        var footer = new Panel { Dock = DockStyle.Bottom, Height = 46, Padding = new Padding(10, 9, 10, 9) };
        footer.Controls.Add(_ok);
        footer.Controls.Add(_againButton);
        footer.Controls.Add(_cancel);
        Controls.Add(_grid);
        Controls.Add(footer);
        Controls.Add(_summary);
        AcceptButton = _ok;
        CancelButton = _cancel;
        ShowPlan(plan);
    }

    /// <summary>
    /// The OK button's words for a proposal: how many of its days are new to the month. With none,
    /// every trip keeps its day.
    /// </summary>
    public static string Reasons(IEnumerable<DateTime?> proposed, IEnumerable<DateTime?> current)
    {
        var now = current.Where(d => d.HasValue).Select(d => d!.Value.Date).ToHashSet();
        var fresh = proposed.Where(d => d.HasValue).Select(d => d!.Value.Date).Distinct().Count(d => !now.Contains(d));
        return fresh == 0 ? "Keep these dates" : $"Use {fresh} new day{(fresh == 1 ? "" : "s")}";
    }

    /// <summary>
    /// The arrangement the user has settled on. Null when they
    /// stop without one.
    /// </summary>
    public Plan? Chosen { get; private set; }

    /// <summary>
    /// What the grid is showing, so the behaviour behind it can
    /// be carried by a test without a desktop under it.
    /// </summary>
    internal List<Row> Rows { get; private set; } = new();

    /// <summary>
    /// Whatever the OK button reads right now.
    /// </summary>
    internal string OkText => _ok.Text;

    /// <summary>
    /// Asks for another arrangement, as though the user had
    /// pressed the button for one.
    /// </summary>
    internal void ShuffleAgain() => _againButton.PerformClick();

    private void ShowPlan(Plan plan)
    {
        // The plan on screen is always the one Chosen holds, so asking again replaces it.
        Chosen = plan;
        Rows = plan.Legs
            .Select(l => new Row
            {
                Moved = (l.Trip.Date?.Date) != (l.Original?.Date),
                Before = l.Original,
                After = l.Trip.Date,
                From = l.Trip.From,
                To = l.Trip.To,
                Km = l.Trip.BusinessKm,
            })
            .OrderByDescending(r => r.Moved)
            .ThenBy(r => r.After)
            .ToList();
        _grid.DataSource = Rows;

        var moved = plan.TripsMoved;
        var offered = plan.Legs.Select(l => l.Original?.Date).Distinct().Count();
        _summary.Text = moved is 0
            ? "No trip moves: every leg keeps its date."
            : $"{moved} of {offered} trip days move to other working days, " +
              "each client visited at most once a week. The kilometres stay as they are.";
        _ok.Text = _verb(plan);
        // A plan that moves nothing can be accepted only when the dialog allows it.
        _ok.Enabled = moved > 0 || _allowNoMove;
    }

    /// <summary>
    /// Draws a month before settling anything, so a method written
    /// in settings is shown alongside the month on the screen and
    /// never reaches the file unless the user has OKed the pair.
    /// </summary>
    public static Plan? Draw(LogbookMonth month, Func<LogbookMonth, bool> rearrange)
    {
        // The arrangement works on copies, so the month passed in keeps its trips as they are;
        // each copy's date may change, while its pair keeps the date it started with.
        var proposed = new LogbookMonth(month.Month, month.OpeningKm, month.ClosingKm);
        var legs = new List<(TravelRecord Trip, DateTime? Original)>();
        foreach (var trip in month.Trips)
        {
            var copy = new TravelRecord
            {
                Date = trip.Date, OpeningKM = trip.OpeningKM, ClosingKM = trip.ClosingKM,
                BusinessKm = trip.BusinessKm, From = trip.From, To = trip.To, Reason = trip.Reason,
            };
            proposed.Trips.Add(copy);
            legs.Add((copy, trip.Date));
        }
        // When the arrangement fails there is no plan at all, rather than an unchanged one.
        if (!rearrange(proposed)) return null;
        return new Plan(proposed, legs);
    }

    private void OnAgainClick(object? sender, EventArgs e)
    {
        var plan = _again();
        if (plan is not null)
        {
            ShowPlan(plan);
            return;
        }
        // The plan already shown stays chosen; only the summary says that no other was found.
        _summary.Text = "No other arrangement fits the month's working days.";
    }

    /// <summary>
    /// The month as it stands and the month as it would come out,
    /// one row per leg, with whether its date moves.
    /// </summary>
    public sealed record Plan(
        LogbookMonth Month,
        IReadOnlyList<(TravelRecord Trip, DateTime? Original)> Legs)
    {
        /// <summary>
        /// Counts distinct original days, not legs: two legs on 3 March that both move, plus one on
        /// 5 March that stays, give 1.
        /// </summary>
        public int TripsMoved => Legs
            .Where(l => (l.Trip.Date?.Date) != (l.Original?.Date))
            .Select(l => l.Original?.Date)
            .Distinct().Count();
    }

    public sealed class Row
    {
        /// <summary>
        /// Hidden from the grid; Change shows it as text instead.
        /// </summary>
        [Browsable(false)] public bool Moved { get; init; }

        [DisplayName("")] public string Change => Moved ? "Moves" : "Stays";

        [DisplayName("Now")] public DateTime? Before { get; init; }
        [DisplayName("Becomes")] public DateTime? After { get; init; }
        [DisplayName("Km")] public decimal Km { get; init; }
        [DisplayName("From")] public string From { get; init; } = "";
        [DisplayName("To")] public string To { get; init; } = "";
    }
}
