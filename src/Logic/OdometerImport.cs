// OdometerImport.cs
//
// Turns odometer readings into the workbook's Odometer rows.
//
// The readings may come in any order. What matters is the month each reading
// falls in, not the order they are listed in.
namespace SARSLogbook.Logic;

using System;
using System.Collections.Generic;
using System.Linq;
using SARSLogbook.BusinessObjects;

/// <summary>
/// Odometer rows are keyed by Month, which must be the first of the month at midnight for the
/// lookups below to match.
/// </summary>
public static class OdometerImport {
    /// <summary>
    /// The months that carry more than one distinct odometer reading.
    ///
    /// Two different readings in one month are a question rather than an answer, so such
    /// months are listed for someone to look at.
    /// </summary>
    public static List<DateTime> DuplicateMonths(
        IEnumerable<(DateTime Date, decimal Kilometres)> readings) =>
        readings
            .GroupBy(r => new DateTime(r.Date.Year, r.Date.Month, 1))
            .Where(g => g.Select(r => r.Kilometres).Distinct().Count() > 1)
            .Select(g => g.Key)
            .OrderBy(m => m)
            .ToList();


    /// <summary>
    /// Applies the readings to a year of Odometer rows, creating a month where there is
    /// none, and returns the rows the readings were applied to.
    ///
    /// For a reading in month M
    ///   OpeningKM = odometer(M)
    ///   ClosingKM = odometer(M + 1)
    ///
    /// and where month M+1 has no reading but already has a row, month M closes where
    /// that row opens.
    /// </summary>
    public static HashSet<Odometer> Apply(
        List<Odometer> months,
        IEnumerable<(DateTime Date, decimal Kilometres)> readings) {
        // Only the first reading listed for a month is used. Conflicting months are what
        // DuplicateMonths reports.
        var byMonth = readings
            .GroupBy(r => new DateTime(r.Date.Year, r.Date.Month, 1))
            .ToDictionary(g => g.Key, g => g.First().Kilometres);

        var touched = new HashSet<Odometer>();

        foreach (var (month, km) in byMonth.OrderBy(a => a.Key)) {
            var row = months.FirstOrDefault(o => o.Month == month);
            if (row is null) {
                // A new row starts with its closing equal to its reading, so a month with nothing
                // after it closes where it opened.
                row = new Odometer { Month = month, ClosingKM = km };
                months.Add(row);
            }
            row.OpeningKM = km;

            // For example, March at 10 000 and April at 11 200 give March 10 000 to 11 200. April,
            // with no May reading or row, closes at 11 200 unless its row already closed higher.
            var next = month.AddMonths(1);
            if (byMonth.TryGetValue(next, out var nextKm))
                row.ClosingKM = nextKm;
            else if (months.FirstOrDefault(o => o.Month == next) is { } following)
                row.ClosingKM = following.OpeningKM;
            else if (row.ClosingKM < km)
                row.ClosingKM = km;   // month still in progress: no reading yet
            // Only rows that got a reading are returned. A following row that was only read from
            // is left out.
            touched.Add(row);
        }

        // New rows were appended at the end, so the list is put back in month order.
        months.Sort((a, b) => a.Month.CompareTo(b.Month));
        return touched;
    }
}
