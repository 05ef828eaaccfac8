using SARSLogbook.BusinessObjects;

namespace SARSLogbook.Logic;

/// <summary>One issue found by <see cref="LogbookChecks.Run"/>.</summary>
/// <param name="Level">Whether it stops a clean audit (error) or is worth checking (warning).</param>
/// <param name="Month">The logbook it was found on.</param>
/// <param name="Text">What is wrong, in words a driver can act on.</param>
/// <param name="Trip">The 0-based index of the offending trip in that month's list, or null if it is about the whole month.</param>
/// <param name="OnOdometer">True if the problem is in the odometer readings themselves, not in a logbook.</param>
public sealed record CheckFinding(CheckLevel Level, DateTime Month, string Text, int? Trip = null, bool OnOdometer = false)
{
    /// <summary>The month name, eg "July 2026".</summary>
    public string MonthName => LogbookMonth.SheetNameFor(Month);

    /// <summary>"Error" or "Query", as displayed in the checks tab.</summary>
    public string LevelName => Level == CheckLevel.Error ? "Error" : "Query";
}

/// <summary>
/// Audits a set of logbook months and odometer readings for problems worth
/// fixing before a workbook is handed to SARS: missing months, readings that
/// do not add up, business kilometres over the 80% line, and trips that are
/// undated, outside their month, on excluded days, without kilometres or logged twice.
/// </summary>
public static class LogbookChecks
{
    /// <summary>Audits the months of a tax year; <paramref name="today"/> excludes months not yet driven.</summary>
    public static List<CheckFinding> Run(DateTime taxYear, IReadOnlyCollection<Odometer> odometers, IReadOnlyCollection<LogbookMonth> months, IEnumerable<ExcludedDate> excluded, DateTime today)
    {
        var findings = new List<CheckFinding>();
        // Several exclusions on one day keep only the first reason. Keys are date-only, so trips
        // are looked up by their date part.
        var exclusions = excluded.GroupBy(d => d.ExDate.Date).ToDictionary(g => g.Key, g => g.First().Reason);
        var planner = new LogbookPlanner(exclusions.Keys, null);
        var currentMonth = new DateTime(today.Year, today.Month, 1);
        // Months up to previousMonth are complete and the current month is still being driven, eg
        // today 15 Mar 2026 gives previousMonth 1 Feb 2026.
        var previousMonth = currentMonth.AddMonths(-1);

        // the last active reading before taxYear, to catch a gap at the year's start
        var previous = odometers.FirstOrDefault(o => o.Month == taxYear.AddMonths(-1));
        // Months are matched by exact DateTime equality, so taxYear and the odometer and logbook
        // months must carry the same day and time.
        for (var i = 0; i < 12; i++)
        {
            var month = taxYear.AddMonths(i);
            if (month > currentMonth)
                break; // nothing is driven in a month not yet reached
            var name = LogbookMonth.SheetNameFor(month);

            var odometer = odometers.FirstOrDefault(o => o.Month == month);
            if (odometer is null)
            {
                if (month <= previousMonth)
                    findings.Add(new CheckFinding(CheckLevel.Error, month, $"No odometer readings for {name}.", OnOdometer: true));
                // The missing month is already reported, so the next opening is not compared
                // across the gap.
                previous = null;
            }
            else
            {
                if (odometer.ClosingKM < odometer.OpeningKM)
                    findings.Add(new CheckFinding(CheckLevel.Error, month, $"The closing reading ({odometer.ClosingKM:n0}) is below the opening one ({odometer.OpeningKM:n0}): the odometer goes backwards.", OnOdometer: true));
                else if (odometer.ClosingKM == odometer.OpeningKM && month <= previousMonth)
                    findings.Add(new CheckFinding(CheckLevel.Warning, month, $"No kilometres driven: opening and closing are both {odometer.OpeningKM:n0}.", OnOdometer: true));

                // Each opening must equal the previous closing, eg February closing on 45,200 and
                // March opening on 45,350 is a 150 km gap.
                if (previous is not null && previous.ClosingKM != odometer.OpeningKM)
                    findings.Add(new CheckFinding(CheckLevel.Error, month,
                        previous.ClosingKM < odometer.OpeningKM
                            ? $"A gap of {odometer.OpeningKM - previous.ClosingKM:n0} km: {LogbookMonth.SheetNameFor(previous.Month)} closed on {previous.ClosingKM:n0}, {name} opens on {odometer.OpeningKM:n0}."
                            : $"The reading goes backwards: {LogbookMonth.SheetNameFor(previous.Month)} closed on {previous.ClosingKM:n0}, {name} opens on {odometer.OpeningKM:n0}.",
                        OnOdometer: true));
                previous = odometer;

                var log = months.FirstOrDefault(m => m.Month == month);
                if (log is null)
                {
                    if (month <= previousMonth)
                        findings.Add(new CheckFinding(CheckLevel.Warning, month, $"{name} has readings but no sheet in the logbook yet."));
                }
                else
                {
                    if (log.Trips.Count == 0 && month <= previousMonth)
                        findings.Add(new CheckFinding(CheckLevel.Warning, month, $"{name} has no trips: the month is not completed."));

                    // A negative total is left to the odometer check above. The 0.05 allowance
                    // absorbs rounding, eg 1,000 km has a target of 800, and 812 logged warns of
                    // 12.0 km over.
                    if (log.BusinessLogged > log.TotalKm && log.TotalKm >= 0)
                        findings.Add(new CheckFinding(CheckLevel.Error, month, $"Business kilometres ({log.BusinessLogged:n1}) are more than the odometer's {log.TotalKm:n0} km for the month."));
                    else if (log.TotalKm >= 0 && log.BusinessStillNeeded < -0.05m)
                        findings.Add(new CheckFinding(CheckLevel.Warning, month, $"Business kilometres are {-log.BusinessStillNeeded:n1} km over 80% of the month."));

                    // The first trip on a route and date passes, and each later one is flagged.
                    // Routes compare trimmed and case-insensitive.
                    var seen = new HashSet<(DateTime Date, string From, string To)>();
                    for (var t = 0; t < log.Trips.Count; t++)
                    {
                        var trip = log.Trips[t];
                        var route = $"{trip.From} to {trip.To}";
                        // an undated trip's whole failure is that it has no date, so report it
                        // and move on instead of comparing against a fallback date
                        if (trip.Date is not DateTime tripDate)
                        {
                            findings.Add(new CheckFinding(CheckLevel.Error, month, $"A trip ({route}) has no date.", t));
                            continue;
                        }
                        // A trip outside its month skips the exclusion check but is still checked
                        // for kilometres and repeats.
                        if (tripDate.Year != month.Year || tripDate.Month != month.Month)
                            findings.Add(new CheckFinding(CheckLevel.Error, month, $"{tripDate:ddd d MMM yyyy} ({route}) is not in {name}.", t));
                        else
                        {
                            var why = planner.WhyNot(tripDate, exclusions);
                            if (why is not null)
                                findings.Add(new CheckFinding(CheckLevel.Warning, month, $"{tripDate:ddd d MMM} ({route}) falls on {(why.StartsWith("an ") || exclusions.ContainsKey(tripDate.Date) ? "" : "a ")}{why}.", t));
                        }

                        if (trip.BusinessKm <= 0)
                            findings.Add(new CheckFinding(CheckLevel.Error, month, $"{tripDate:ddd d MMM} ({route}) has no kilometres.", t));

                        if (!seen.Add((tripDate.Date, trip.From.Trim().ToUpperInvariant(), trip.To.Trim().ToUpperInvariant())))
                            findings.Add(new CheckFinding(CheckLevel.Warning, month, $"{tripDate:ddd d MMM}: {route} is logged twice.", t));
                    }
                }
            }
        }
        // Whole-month findings (no trip) come before a month's trip findings, and OrderBy is
        // stable, so equal keys keep the order they were found in.
        return [.. findings.OrderBy(f => f.Level).ThenBy(f => f.Month).ThenBy(f => f.Trip ?? -1)];
    }
}
