// Stands in for Stratumworx.UI: the month calendar with marked and circled days.
using System.Drawing;
using System.Windows.Forms;

namespace Stratumworx.UI;

/// <summary>A month calendar: excluded dates marked with their reason, trip days ringed with their summary.</summary>
public class StratumCalendar : MonthCalendar
{
    private readonly Dictionary<DateTime, string?> _marked = [];
    private readonly Dictionary<DateTime, string> _circled = [];

    public StratumCalendar()
    {
        // Mono draws no days in its default font.
        Font = new Font("Liberation Sans", 9f);
    }

    /// <summary>The month the calendar shows.</summary>
    public DateTime DisplayMonth
    {
        get => new(SelectionStart.Year, SelectionStart.Month, 1);
        set => SetDate(new DateTime(value.Year, value.Month, 1));
    }

    public void MarkDates(IEnumerable<(DateTime Date, string? Reason)> dates)
    {
        _marked.Clear();
        foreach (var (date, reason) in dates) _marked[date.Date] = reason;
        BoldedDates = _marked.Keys.ToArray();
    }

    public void CircleDates(IEnumerable<(DateTime Date, string Summary)> dates)
    {
        _circled.Clear();
        foreach (var (date, summary) in dates) _circled[date.Date] = summary;
        Invalidate();
    }

    public bool IsCircled(DateTime day, out string? summary) => _circled.TryGetValue(day.Date, out summary);
}
