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
        var before = new LogbookMonth(month.Month, month.OpeningKm, month.ClosingKm);
        var legsBefore = new List<(TravelRecord Trip, DateTime? Original)>();
        foreach (var trip in month.Trips)
        {
            var copy = new TravelRecord
            {
                Date = trip.Date, OpeningKM = trip.OpeningKM, ClosingKM = trip.ClosingKM,
                BusinessKm = trip.BusinessKm, From = trip.From, To = trip.To, Reason = trip.Reason,
            };
            before.Trips.Add(copy);
            legsBefore.Add((copy, trip.Date));
        }
        // When the arrangement fails there is no plan at all, rather than an unchanged one.
        if (!rearrange(before)) return null;
        return new Plan(before, legsBefore);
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
