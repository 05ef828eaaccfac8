/*
 * Event handlers for the main form. They keep the zoom slider, the sheet's zoom and the saved
 * settings in step, save the scrollbar width and the calendar panel's collapsed state, and record
 * ribbon tooltips.
 */
namespace SARSLogbook.Forms;

using SARSLogbook.BusinessObjects;
using Stratumworx.UI;

public sealed partial class MainForm
{
    private void QuickTrip_Click(object? sender, EventArgs e) => Guard(QuickTrip);

    /// <summary>
    /// The slider's value goes to both the sheet and the settings, so a slider change is also
    /// saved.
    /// </summary>
    private void Zoom_ValueChanged(object? sender, EventArgs e)
    {
        _sheet.Zoom = _zoom.Value;
        _settings.Zoom = _zoom.Value;
    }

    private void Sheet_ZoomChanged(object? sender, EventArgs e) => _zoom.Value = _sheet.Zoom;

    private void Sheet_ScrollBarWidthChanged(object? sender, EventArgs e) => _settings.ScrollBarWidth = _sheet.ScrollBarWidth;

    private void GridOdometer_FocusedRowChanged(object? sender, EventArgs e)
    {
        // Acts only while the grid holds focus, so row changes made while focus is elsewhere don't
        // call ShowSelectedMonth.
        if (_gridOdometer.ContainsFocus) ShowSelectedMonth();
    }

    private void Side_CollapsedChanged(object? sender, EventArgs e)
    {
        _settings.CalendarCollapsed = _side.Collapsed;
        // The calendar toggle shows the opposite of Collapsed: it is checked while the panel is
        // expanded.
        Sync(() => _tglCalendar.Checked = !_side.Collapsed);
        FitSplit();
    }

    private void SetTip(StratumRibbonItem item, string title, string text, string? keys = null)
    {
        // The null-forgiving operator only silences the compiler, so keys is stored as null when
        // omitted.
        _tips[item] = (title, text, keys!);
        item.ToolTip = Tip(title, text, keys, null);
    }

    /// <summary>A client's identity across files: origin, name and return point, case-insensitive.</summary>
    internal static string ClientKey(Client c) => $"{c.Origin}|{c.Name}|{c.ReturnTo}".ToUpperInvariant();

    internal enum PrintWhat
    {
        Month,
        Book,
        Summary,
    }
}
