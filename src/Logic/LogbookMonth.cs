using System.Globalization;
using SARSLogbook.BusinessObjects;

namespace SARSLogbook.Logic;

/// <summary>
/// One month of the logbook as a worksheet: the odometer readings and the
/// trips, with the month's business target and how much of it is booked.
/// </summary>
public sealed class LogbookMonth(DateTime month, decimal openingKm, decimal closingKm)
{
    /// <summary>The month this logbook belongs to (any day of it).</summary>
    public DateTime Month { get; } = new(month.Year, month.Month, 1);

    /// <summary>The odometer reading at the start of the month.</summary>
    public decimal OpeningKm { get; } = openingKm;

    /// <summary>The odometer reading at the end of the month.</summary>
    public decimal ClosingKm { get; } = closingKm;

    /// <summary>The worksheet name, eg "March 2026".</summary>
    public string SheetName => SheetNameFor(Month);

    /// <summary>All the kilometres driven in the month.</summary>
    public decimal TotalKm => ClosingKm - OpeningKm;

    /// <summary>
    /// At least 80% of the month's kilometres must be business.
    /// </summary>
    public decimal BusinessTarget => TotalKm * Odometer.BusinessShare;

    /// <summary>The trips logged so far, in the order they appear in the logbook.</summary>
    public List<TravelRecord> Trips { get; } = [];

    /// <summary>The business kilometres on the trips logged so far.</summary>
    public decimal BusinessLogged => Trips.Sum(t => t.BusinessKm);

    /// <summary>
    /// The business kilometres still needed to reach <see cref="BusinessTarget"/>;
    /// a negative value is how far the logged trips already went over it.
    /// </summary>
    public decimal BusinessStillNeeded => BusinessTarget - BusinessLogged;

    /// <summary>The closing reading after the logged trips; it passes <see cref="ClosingKm"/> if over-driven.</summary>
    public decimal LastClosing => OpeningKm + BusinessLogged;

    /// <summary>The kilometres no trip has been logged for; negative if the month ran over its odometer.</summary>
    public decimal Remaining => ClosingKm - LastClosing;

    /// <summary>
    /// Re-numbers the trips' odometer readings start to finish, from the
    /// month's opening reading.
    /// </summary>
    public void Renumber()
    {
        // Each trip opens where the one before it closed, eg opening 45,000 with trips of 30 and
        // 12 gives 45,000–45,030 and 45,030–45,042.
        var odometer = OpeningKm;
        foreach (var trip in Trips)
        {
            // Only business kilometres advance the readings, so the last closing matches
            // LastClosing, not necessarily ClosingKm.
            trip.OpeningKM = odometer;
            odometer += trip.BusinessKm;
            trip.ClosingKM = odometer;
        }
    }

    /// <summary>
    /// Puts the trips in date order, ties keeping the order they were logged in.
    /// Re-number after this: the readings follow the order of the logbook.
    /// </summary>
    public void SortByDate()
    {
        // Undated trips sort last. The index tie-break keeps trips on the same date in their
        // logged order.
        var sorted = Trips
            .Select((t, i) => (Trip: t, I: i))
            .OrderBy(x => x.Trip.Date ?? DateTime.MaxValue).ThenBy(x => x.I)
            .Select(x => x.Trip)
            .ToList();
        // The list is refilled in place because Trips has no setter and callers may hold the same
        // list.
        Trips.Clear();
        Trips.AddRange(sorted);
    }

    /// <summary>The worksheet name for a month, eg "March 2026".</summary>
    public static string SheetNameFor(DateTime month) => month.ToString("MMMM yyyy", CultureInfo.InvariantCulture);

    /// <summary>Reads a month back from a worksheet name such as "March 2026".</summary>
    public static bool TryParseSheetName(string name, out DateTime month) =>
        DateTime.TryParseExact(name?.Trim(), "MMMM yyyy", CultureInfo.InvariantCulture, DateTimeStyles.None, out month);
}
