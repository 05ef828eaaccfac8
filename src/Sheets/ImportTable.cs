using Stratumworx.Sheets;
using Stratumworx.Sheets.Xlsx;
using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;

namespace SARSLogbook.Sheets;

/// <summary>
/// A table to import from — one sheet of a workbook, or one CSV file. A CSV is
/// one long skinny table rather than a sheet grid, which is the reason this
/// exists at all.
/// </summary>
public sealed class ImportTable
{
    public ImportTable(string source, List<object[]> rows)
    {
        Source = source;
        Rows = rows;
        // Rows may be ragged, so the width is that of the widest row. An empty table has zero
        // columns.
        Columns = rows.Count == 0 ? 0 : rows.Max(r => r.Length);
    }

    /// <summary>Where the table came from — the file, or the sheet.</summary>
    public string Source { get; }

    public List<object[]> Rows { get; }
    public int Columns { get; }

    /// <summary>
    /// The cell at this row and column, or null for an empty cell. A row shorter than
    /// the table is null beyond its end.
    /// </summary>
    public object? Cell(int row, int column)
    {
        // Only the column is bounded here; the row must be within Rows.
        if (column >= Rows[row].Length) return null;
        return Rows[row][column];
    }

    /// <summary>
    /// A column's letter, with its first cell along, so the choice reads as the
    /// sheet does, not as an index.
    /// </summary>
    public string ColumnName(int column)
    {
        // Columns past Z take two letters, e.g. column 27 gives "AB".
        var letter = column < 26 ? ((char)('A' + column)).ToString()
                                 : $"{(char)('A' + column / 26 - 1)}{(char)('A' + column % 26)}";
        // The first cell is shown only when it reads as a heading, meaning text that is neither a
        // date nor a number. A table without a header row shows bare letters.
        if (Rows.Count > 0 && Cell(0, column) is string head
            && !string.IsNullOrWhiteSpace(head)
            && AsDate(head) is null && AsNumber(head) is null)
            return letter + ": " + head.Trim();
        return letter;
    }

    // ---------------------------------------------------------------- reading

    /// <summary>
    /// Every sheet that has rows, first to last — one table each.
    /// </summary>
    public static List<ImportTable> Read(string path)
    {
        // Both .csv and .txt files are read as CSV and always give exactly one table.
        if (Path.GetExtension(path).Equals(".csv", StringComparison.OrdinalIgnoreCase)
            || Path.GetExtension(path).Equals(".txt", StringComparison.OrdinalIgnoreCase))
            return [ReadCsv(Path.GetFileName(path), File.ReadAllText(path))];

        var book = XlsxFile.Load(path);
        var tables = new List<ImportTable>();
        foreach (Worksheet sheet in book.Sheets)
        {
            if (sheet.UsedRange is not { } used) continue;
            var rows = new List<object[]>();
            // Rows start at the used range's top, but columns always start at 0, so indices still
            // match the sheet's letters.
            for (var row = used.Top; row <= used.Bottom; row++)
                rows.Add(Enumerable.Range(0, used.Right + 1)
                    .Select(c => sheet.GetValue(new CellAddress(row, c)))
                    .ToArray());
            tables.Add(new ImportTable($"{Path.GetFileName(path)} › {sheet.Name}", rows));
        }
        return tables;
    }

    /// <summary>
    /// One CSV file as a table. The separator is whichever of ;  tab  and comma is
    /// the most common in the first lines — a semicolon is usual where the
    /// decimal comma is.
    /// </summary>
    public static ImportTable ReadCsv(string source, string text)
    {
        // Blank lines are dropped, so they never become rows.
        var lines = text.Replace("\r\n", "\n").Split('\n').Where(l => l.Trim().Length > 0).ToList();
        // Ties keep the order ; tab comma, because the sort is stable. A file with none of them
        // splits on ';' into one field per line. Separators inside quotes are counted too.
        var separator = new[] { ';', '\t', ',' }
            .OrderByDescending(c => lines.Take(10).Sum(l => l.Count(x => x == c)))
            .First();
        var rows = lines.Select<string, object[]>(l => Split(l, separator)).ToList();
        return new ImportTable(source, rows);
    }

    /// <summary>A line split on its separator, a quoted field taken whole.</summary>
    private static string[] Split(string line, char separator)
    {
        var fields = new List<string>();
        var field = new StringBuilder();
        var quoted = false;
        for (var i = 0; i < line.Length; i++)
        {
            var c = line[i];
            if (c == '"')
            {
                // A doubled quote inside quotes becomes one literal quote. Any other quote only
                // toggles quoting and is not kept.
                if (quoted && i + 1 < line.Length && line[i + 1] == '"') { field.Append('"'); i++; }
                else quoted = !quoted;
            }
            else if (c == separator && !quoted) { fields.Add(field.ToString().Trim()); field.Clear(); }
            else field.Append(c);
        }
        fields.Add(field.ToString().Trim());
        return fields.ToArray();
    }

    /// <summary>A date in the cell, an Excel date, or null.</summary>
    public static DateTime? AsDate(object? value) => value switch
    {
        DateTime d => d,
        double n when n is > 20000 and < 80000 => DateTime.FromOADate(n),
        string s when s.Trim().Length >= 6
            && DateTime.TryParse(s.Trim(), CultureInfo.CurrentCulture, DateTimeStyles.None, out var d) => d,
        string s when DateTime.TryParse(s.Trim(), CultureInfo.InvariantCulture, DateTimeStyles.None, out var d)
            && s.Trim().Length >= 6 => d,
        _ => null,
    };

    /// <summary>A number in the cell — "4.2", "4,2", or "4 200 km" — or null.
    /// Letters in it disqualify it; a date is not a number.</summary>
    public static decimal? AsNumber(object? value)
    {
        if (value is double d) return (decimal)d;
        if (value is not string s) return null;

        // "km" and plain or non-breaking spaces are stripped anywhere, so "4 200 km" becomes
        // "4200".
        var text = s.Trim().Replace("km", "", StringComparison.OrdinalIgnoreCase)
                            .Replace(" ", "").Replace("\u00A0", "").Trim();
        if (text.Length == 0 || text.Any(char.IsLetter)) return null;
        // The current culture is tried first. Under the invariant culture the comma is a group
        // separator, so "4,2" would give 42. The current culture's group separator counts only
        // before three digits, so "45123.5" keeps its decimal point where the point groups thousands.
        if (decimal.TryParse(text, Grouped(text, CultureInfo.CurrentCulture), CultureInfo.CurrentCulture, out var n)) return n;
        if (decimal.TryParse(text, NumberStyles.Number, CultureInfo.InvariantCulture, out n)) return n;
        return null;
    }

    /// <summary>A number's styles, without thousands where a group separator stands before other than three digits.</summary>
    private static NumberStyles Grouped(string text, CultureInfo culture) =>
        Regex.IsMatch(text, Regex.Escape(culture.NumberFormat.NumberGroupSeparator) + @"(?!\d{3}(?!\d))")
            ? NumberStyles.Number & ~NumberStyles.AllowThousands : NumberStyles.Number;

    // ---------------------------------------------------------------- guessing

    /// <summary>
    /// Which columns a table's readings are in — the date, and the other column
    /// that has the most positive numbers in it. The operator may choose another; a
    /// spreadsheet is not a form.
    /// </summary>
    public (int date, int reading) Guess()
    {
        var columns = Enumerable.Range(0, Columns).ToList();

        int Filled(int c, Func<object?, bool> fits) =>
            Rows.Count(r => c < r.Length && fits(r[c]));

        // The date column is the one with the most date cells, with ties going to the leftmost. It
        // is -1 if there are none.
        var date = columns
            .Select(c => (c, n: Filled(c, v => AsDate(v) is not null)))
            .Where(x => x.n > 0).OrderByDescending(x => x.n).ThenBy(x => x.c)
            .Select(x => x.c).DefaultIfEmpty(-1).First();
        // Date cells and readings of zero or less are not counted, and neither is the date column
        // itself.
        var reading = columns.Where(c => c != date)
            .Select(c => (c, n: Filled(c, v => v is not DateTime && AsNumber(v) is > 0)))
            .Where(x => x.n > 0).OrderByDescending(x => x.n).ThenBy(x => x.c)
            .Select(x => x.c).DefaultIfEmpty(-1).First();
        return (date, reading);
    }

    /// <summary>
    /// The readings in two columns — a date and a reading — reported to
    /// the first of the month whatever day within it they were taken.
    /// </summary>
    public List<WorkbookImport.Reading> Readings(int dateColumn, int readingColumn)
    {
        var readings = new List<WorkbookImport.Reading>();
        // A -1 from Guess gives no readings at all.
        if (dateColumn < 0 || readingColumn < 0) return readings;
        foreach (var row in Rows)
        {
            if (dateColumn >= row.Length || readingColumn >= row.Length) continue;
            if (AsDate(row[dateColumn]) is not { } day) continue;
            if (AsNumber(row[readingColumn]) is not { } km || km <= 0) continue;
            // A reading taken on 17 March is filed under 1 March. Several readings in one month
            // are all kept.
            readings.Add(new WorkbookImport.Reading(new DateTime(day.Year, day.Month, 1), km, Source));
        }
        return readings;
    }

    /// <summary>Whether a workbook is this logbook's — it has sheets for the months
    /// — or is some other spreadsheet's, through which the sheets are wanted by
    /// hand.</summary>
    public static bool IsLogbook(string path) =>
        Path.GetExtension(path).Equals(".xlsx", StringComparison.OrdinalIgnoreCase)
        && XlsxFile.Load(path).Sheets
            .Count(s => Logic.LogbookMonth.TryParseSheetName(s.Name, out _)) > 0;
}
