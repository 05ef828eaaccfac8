// Stands in for Stratumworx.UI: the month calendar with marked and circled days.
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace Stratumworx.UI;

/// <summary>A month calendar: excluded dates marked with their reason, trip days ringed with their summary.</summary>
public class StratumCalendar : MonthCalendar
{
    private readonly Dictionary<DateTime, string?> _marked = [];
    private readonly Dictionary<DateTime, string> _circled = [];
    private readonly ToolTip _tip = new() { ShowAlways = true };
    private Dictionary<DateTime, Rectangle> _cells = [];
    private (DateTime, Size, Font)? _cellsFor;
    private string? _tipText;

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
        foreach (var (date, reason) in dates) _marked[date.Date] = _marked.TryGetValue(date.Date, out var first) ? first ?? reason : reason;
        BoldedDates = _marked.Keys.ToArray();
        Invalidate();
    }

    public void CircleDates(IEnumerable<(DateTime Date, string Summary)> dates)
    {
        _circled.Clear();
        foreach (var (date, summary) in dates) _circled[date.Date] = summary;
        Invalidate();
    }

    public bool IsCircled(DateTime day, out string? summary) => _circled.TryGetValue(day.Date, out summary);

    /// <summary>What a day carries: its trips' summary and why it is excluded.</summary>
    private string? About(DateTime day)
    {
        var parts = new List<string>();
        if (_circled.TryGetValue(day.Date, out var summary)) parts.Add(summary);
        if (_marked.TryGetValue(day.Date, out var reason)) parts.Add("Excluded: " + (string.IsNullOrEmpty(reason) ? "no trips" : reason));
        return parts.Count == 0 ? null : string.Join(Environment.NewLine, parts);
    }

    /// <summary>
    /// Each day's box, found by asking the calendar what lies under a line of points down and one across
    /// its days: the calendar lays them out itself.
    /// </summary>
    private Dictionary<DateTime, Rectangle> DayCells()
    {
        var key = (GetDisplayRange(false).Start, ClientSize, Font);
        if (_cellsFor == key) return _cells;
        _cellsFor = key;
        _cells = [];
        static bool IsDay(HitTestInfo hit) => hit.HitArea is HitArea.Date or HitArea.PrevMonthDate or HitArea.NextMonthDate;
        List<(int From, int To)> Runs(int length, Func<int, HitTestInfo> at)
        {
            var runs = new List<(int, int)>();
            HitTestInfo? last = null;
            for (var i = 0; i < length; i++)
            {
                var hit = at(i);
                if (!IsDay(hit)) { last = null; continue; }
                if (last is { } before && before.Time == hit.Time) runs[runs.Count - 1] = (runs[runs.Count - 1].Item1, i);
                else runs.Add((i, i));
                last = hit;
            }
            return runs;
        }
        var middle = Math.Min(ClientSize.Width - 1, SingleMonthSize.Width / 2);
        var rows = Runs(ClientSize.Height, y => HitTest(middle, y));
        if (rows.Count == 0) return _cells;
        // A middle week lies wholly in the month; the days of the months either side are left unmarked.
        var week = rows[rows.Count / 2];
        var columns = Runs(ClientSize.Width, x => HitTest(x, (week.From + week.To) / 2));
        foreach (var (top, bottom) in rows)
            foreach (var (left, right) in columns)
            {
                var hit = HitTest((left + right) / 2, (top + bottom) / 2);
                if (hit.HitArea == HitArea.Date) _cells[hit.Time.Date] = Rectangle.FromLTRB(left, top, right + 1, bottom + 1);
            }
        return _cells;
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        base.OnPaint(e);
        var g = e.Graphics;
        g.SmoothingMode = SmoothingMode.AntiAlias;
        using var ring = new Pen(StratumTheme.Accent, 2);
        using var mark = new SolidBrush(StratumTheme.Negative);
        foreach (var (day, cell) in DayCells())
        {
            if (_marked.ContainsKey(day))
                g.FillPolygon(mark, [new Point(cell.Right - 7, cell.Top), new Point(cell.Right, cell.Top), new Point(cell.Right, cell.Top + 7)]);
            if (_circled.ContainsKey(day))
                g.DrawEllipse(ring, cell.Left + 1, cell.Top, cell.Width - 3, cell.Height - 2);
        }
    }

    protected override void OnMouseMove(MouseEventArgs e)
    {
        base.OnMouseMove(e);
        var hit = HitTest(e.Location);
        var text = hit.HitArea is HitArea.Date or HitArea.PrevMonthDate or HitArea.NextMonthDate ? About(hit.Time) : null;
        if (text == _tipText) return;
        _tipText = text;
        _tip.SetToolTip(this, text);
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing) _tip.Dispose();
        base.Dispose(disposing);
    }
}
