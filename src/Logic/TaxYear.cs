// TaxYear.cs
//
// The South African tax year and the logbook workbooks that belong to it.
//
// Tax years run 1 March to the end of February, so a year's workbook holds the month
// sheets March through February, and each year has a workbook of its own.
//
// These helpers work from sheet names and carry no file access, so the year arithmetic is
// testable; FindWorkbook works over a folder listing handed in.
namespace SARSLogbook.Logic;

using System;
using System.Collections.Generic;
using System.Linq;

public static class TaxYear {
    /// <summary>Tax years start on the first of March.</summary>
    public const int StartMonth = 3;


    /// <summary>The 1st of March of the tax year a day falls in.</summary>
    public static DateTime StartOf(DateTime month) =>
        new(month.Month >= StartMonth ? month.Year : month.Year - 1, StartMonth, 1);


    /// <summary>"Mar 2026 to Feb 2027", which is how the year is named on the form.</summary>
    public static string NameOf(DateTime start) =>
        $"{LogbookMonth.SheetNameFor(start)} to {LogbookMonth.SheetNameFor(start.AddMonths(11))}";


    /// <summary>
    /// The year a workbook is for, worked out from the month sheets in it. Null when the
    /// sheets do not say, or when they belong to more than one year.
    /// </summary>
    public static DateTime? OfSheets(IEnumerable<string> sheetNames) {
        // Sheets whose names are not month names are ignored. A workbook with no month sheets
        // gives null.
        var years = sheetNames
            .Select(n => LogbookMonth.TryParseSheetName(n, out var d) ? StartOf(d) : (DateTime?)null)
            .OfType<DateTime>()
            .Distinct()
            .ToList();
        return years.Count == 1 ? years[0] : null;
    }


    /// <summary>March of the year after the one already being entered: where the next workbook starts.</summary>
    public static DateTime NextAfter(IEnumerable<string> sheetNames, DateTime today) =>
        OfSheets(sheetNames) is { } current ? current.AddYears(1) : StartOf(today);


    /// <summary>"Mar 2026-Feb 2027", the label a year carries in its workbook's name.</summary>
    public static string FileLabelOf(DateTime start) =>
        $"{LogbookMonth.SheetNameFor(start)}-{LogbookMonth.SheetNameFor(start.AddMonths(11))}";


    /// <summary>
    /// "Logbook Mar 2026-Feb 2027.xlsx" for the year, keeping whatever the current
    /// workbook's name has up to "Logbook". Characters the folder will not take become
    /// underscores.
    /// </summary>
    public static string WorkbookNameFor(string? currentPath, DateTime start) {
        var stem = string.IsNullOrWhiteSpace(currentPath)
            ? null
            : Path.GetFileNameWithoutExtension(currentPath)!.Trim();

        // A renamed workbook keeps its own words before "Logbook"; one without that word
        // gets the plain name.
        const string anchor = "Logbook";
        // Everything up to and including the first "Logbook" is kept in its own casing. For
        // example, "Smith logbook Mar 2025-Feb 2026" with start 1 Mar 2026 gives "Smith logbook
        // Mar 2026-Feb 2027.xlsx".
        var keep = stem?.IndexOf(anchor, StringComparison.OrdinalIgnoreCase) ?? -1;
        var name = keep >= 0
            ? stem![..(keep + anchor.Length)] + " " + FileLabelOf(start)
            : anchor + " " + FileLabelOf(start);

        // Replacement runs after the name is built, so it covers the kept words and the label
        // alike.
        foreach (var bad in Path.GetInvalidFileNameChars())
            name = name.Replace(bad, '_');
        return name + ".xlsx";
    }


    /// <summary>
    /// Which months a set of dates run through, in the form's own way of writing ranges.
    /// Only for dates that are already known to fall in one year.
    /// </summary>
    public static string SpanOf(IReadOnlyCollection<DateTime> months) {
        if (months.Count == 0)
            return "";

        // Only the ends are used, so order and duplicates do not matter, and gaps between them are
        // not reported.
        var first = months.Min();
        var last = months.Max();
        return first == last ? LogbookMonth.SheetNameFor(first) : $"{LogbookMonth.SheetNameFor(first)} to {LogbookMonth.SheetNameFor(last)}";
    }


    /// <summary>
    /// The workbook in a folder that a year's months belong in, or null when there is none.
    ///
    /// Searched by the year label. Where more than one file carries it, the one named the
    /// way WorkbookNameFor names it wins, otherwise the first by name.
    /// </summary>
    /// <param name="currentPath">The workbook open now, which decides how the year is named.</param>
    /// <param name="start">March 1st of the year the months belong to.</param>
    /// <param name="files">Full paths of the files in the folder.</param>
    public static string? FindWorkbook(string? currentPath, DateTime start,
        IEnumerable<string> files) {
        // The label may sit anywhere in the file name, in any case.
        var label = FileLabelOf(start);

        // Excel's lock files ("~$...") are skipped.
        var matching = files
            .Where(f => !Path.GetFileName(f).StartsWith("~$", StringComparison.Ordinal))
            .Where(f => Path.GetFileName(f).Contains(label, StringComparison.OrdinalIgnoreCase))
            .ToList();

        var expected = WorkbookNameFor(currentPath, start);
        // The exact expected name wins even when other files also carry the label.
        return matching.FirstOrDefault(f => string.Equals(Path.GetFileName(f), expected,
                StringComparison.OrdinalIgnoreCase))
            ?? matching.OrderBy(f => f, StringComparer.OrdinalIgnoreCase).FirstOrDefault();
    }


    /// <summary>
    /// When a range of months reaches across two tax years, the months cannot all be
    /// entered at once: each year has its own workbook. Null when the months sit in one
    /// year.
    /// </summary>
    public static string? MixedYears(IEnumerable<DateTime> months) {
        var years = months
            .Select(StartOf)
            .Distinct()
            .OrderBy(y => y)
            .ToList();

        // No months, or months of a single year, give null.
        if (years.Count <= 1)
            return null;

        // Only the first and last years are named, even if the months span three.
        return $"These months run from {NameOf(years[0])} into {NameOf(years[^1])}. " +
               "Each tax year has its own logbook, so pick the months of one year at a time.";
    }


    /// <summary>
    /// Names the refusal when a month's sheet is not in the workbook, so the bar can
    /// say which year is open and what to do about it. Null when there is no problem: the
    /// sheet is there, or the sheets do not name one year.
    /// </summary>
    public static string? Refusal(DateTime month, IReadOnlyCollection<string> sheetNames) {
        // A sheet that is present is never refused.
        if (sheetNames.Contains(LogbookMonth.SheetNameFor(month)))
            return null;

        var open = OfSheets(sheetNames);
        // If the workbook's year cannot be told, or the month belongs to that year with only its
        // sheet missing, this gives no refusal.
        if (open is null || StartOf(month) == open)
            return null;

        return $"{LogbookMonth.SheetNameFor(month)} belongs to the {NameOf(StartOf(month))} logbook. " +
               $"This workbook is {NameOf(open.Value)}: open that tax year's workbook first.";
    }
}
