using SARSLogbook.BusinessObjects;
using SARSLogbook.Logic;
using StratumReports.Layout;
using Stratumworx.Sheets;

namespace SARSLogbook.Sheets;

/// <summary>Maps logbook months onto the worksheets of the open workbook.</summary>
public sealed class LogbookSheet(Func<Workbook?> book)
{
    /// <summary>
    /// The book is looked up on each use. ActiveMonth, Read and PagesOfSummary call book() directly
    /// so that they give null instead of throwing when no book is open.
    /// </summary>
    private Workbook Book => book() ?? throw new InvalidOperationException("No logbook is open.");

    /// <summary>Row 1 is the merged header band, row 2 the column names, so trips start on 3.</summary>
    private const int FirstRow = 3;
    private const string TotalLabel = "TOTAL (Km)";
    private const string GrandTotalLabel = "GRAND TOTAL (Km)";

    private const string KmFormat = "#,##0.0";
    private const string MoneyFormat = "#,##0.00";
    private const string DateFormat = "dddd - yyyy/mm/dd";

    public (List<SheetInfo> Sheets, int Active) Sheets()
    {
        var book = Book;
        // A sheet with nothing in it reports a null UsedRange.
        return ([.. book.Sheets.Select(s => new SheetInfo(s.Name, s.UsedRange?.ToString()))], book.ActiveSheetIndex);
    }

    public sealed record SheetInfo(string Name, string? UsedRange);

    /// <summary>The month the active sheet records, or null when another sheet is shown.</summary>
    public DateTime? ActiveMonth() =>
        book() is { ActiveSheet: { } sheet } && LogbookMonth.TryParseSheetName(sheet.Name, out var month)
            ? month
            : null;

    /// <summary>Opens the sheet for the odometer's month, writing it first if the file lacks it.</summary>
    public void OpenMonth(Odometer odometer)
    {
        var name = LogbookMonth.SheetNameFor(odometer.Month);
        // An existing sheet is shown as it stands, not rebuilt from the odometer.
        if (Book[name] is not null)
        {
            Book.Activate(name);
            return;
        }

        // The new sheet carries the odometer's readings and no trips.
        Write(new LogbookMonth(odometer.Month, odometer.OpeningKM, odometer.ClosingKM));
    }

    /// <summary>A blank default book has a "Sheet1" carrying no values — nothing to keep.</summary>
    public void RemoveBlankDefaultSheet()
    {
        var book = Book;
        var blank = book.Sheets.FirstOrDefault(s => s.Name == "Sheet1" && !s.UsedRange.HasValue);
        // The book keeps at least one sheet, so a lone blank "Sheet1" stays.
        if (blank is not null && book.Sheets.Count > 1)
            book.RemoveSheet(blank);
    }

    /// <summary>Rebuilds the month's sheet. A sheet that exists is replaced in its place;
    /// a new one is inserted in month order.</summary>
    public void Write(LogbookMonth month) => Book.Batch(() =>
    {
        var book = Book;
        var name = month.SheetName;
        Worksheet sheet;
        if (book[name] is { } existing)
        {
            var position = existing.Index;
            // The new sheet cannot take the month's name while the old one still holds it. So it
            // is added under a random "~" name at the old sheet's index, the old sheet is removed,
            // and only then is the new one renamed.
            var holding = "~" + Guid.NewGuid().ToString("N")[..8];
            sheet = book.AddSheet(holding, position);
            book.RemoveSheet(existing);
            book.RenameSheet(sheet, name);
        }
        else
        {
            sheet = book.AddSheet(name, InsertPosition(book, month.Month));
        }

        WriteHeader(sheet);
        var lastLeg = WriteLegs(sheet, month);
        WriteTotals(sheet, month, lastLeg);

        sheet.SetColumnWidth(0, 0, 170);   // the long date
        sheet.SetColumnWidth(1, 3, 96);    // the three kilometre columns
        // From / To / Reason are fitted to this month's own trips.
        sheet.SetColumnWidth(4, 4, TextColumnWidth(month.Trips.Select(t => t.From)));
        sheet.SetColumnWidth(5, 5, TextColumnWidth(month.Trips.Select(t => t.To)));
        sheet.SetColumnWidth(6, 6, TextColumnWidth(month.Trips.Select(t => t.Reason)));
        sheet.SetColumnWidth(7, 8, 112);   // fuel and repairs
        sheet.SetColumnWidth(9, 9, 96);    // private kilometres

        // Row 1 is the merged band and row 2 the column names, both frozen.
        sheet.FreezePanes(2, 0);
        SetPageLayout(sheet);

        book.Activate(name);
        // The cursor is left on the first trip row.
        sheet.Select($"A{FirstRow}");
    });

    /// <summary>The printed page: landscape, fitted to one page, headed with the sheet name
    /// and footed with the page number.</summary>
    public static void SetPageLayout(Worksheet sheet) => sheet.PageSetup =
        sheet.PageSetup with { Landscape = true, FitWidth = 1, FitHeight = 1, Header = PageHeader, Footer = PageFooter };

    /// <summary>
    /// In these codes &amp;C centres, &amp;B bolds and &amp;A prints the sheet name. &amp;P and
    /// &amp;N are this page and the page count.
    /// </summary>
    public const string PageHeader = "&C&B&A";
    public const string PageFooter = "&CPage &P of &N";

    /// <summary>The active month sheet, paged as the printer does: fitted, headed, footed.</summary>
    public RenderedDocument PagesOfActive()
    {
        var sheet = Book.ActiveSheet ?? throw new InvalidOperationException("No sheet is shown.");
        FitTextColumns(sheet);      // from, to and reason are written to fit the page
        SetPageLayout(sheet);       // normally already set — a file without them falls back
        return SheetPages.Render(sheet, Book.FilePath);
    }

    /// <summary>The whole book paged one sheet after another: the Summary first when one is
    /// given, then the month sheets by month.</summary>
    public RenderedDocument PagesOfBook(Worksheet? cover = null)
    {
        // Month sheets with content, in month order.
        var months = Book.Sheets
            .Select(s => (Sheet: s, IsMonth: LogbookMonth.TryParseSheetName(s.Name, out var at), At: at))
            .Where(x => x.IsMonth && x.Sheet.UsedRange.HasValue)
            .OrderBy(x => x.At)
            .Select(x => x.Sheet)
            .ToList();

        // This check runs before the Summary is added, so a book with no month content throws even
        // when a cover is given.
        if (months.Count == 0)
            throw new InvalidOperationException("The book has no month sheets to print.");

        foreach (var sheet in months)
        {
            FitTextColumns(sheet);      // normally already fitted
            SetPageLayout(sheet);       // normally already set — a file without them falls back
        }

        // The Summary is built by the caller and goes in front when it holds anything.
        if (cover is { UsedRange: not null })
        {
            SetPageLayout(cover);
            months.Insert(0, cover);
        }

        return SheetPages.Render(months, Book.FilePath);
    }

    /// <summary>One line per month of the tax year — the Summary's rows and the chart's data.</summary>
    public static List<SummaryLine> SummaryLines(DateTime taxYear, IEnumerable<LogbookMonth> months)
    {
        // ToDictionary throws ArgumentException if two months share a key. The lookup needs the
        // exact DateTime that taxYear.AddMonths gives, so a month keyed with another day or time
        // gets an empty line.
        var byMonth = months.ToDictionary(m => m.Month);
        return [.. Enumerable.Range(0, 12)
            .Select(i => taxYear.AddMonths(i))
            .Select(m => byMonth.TryGetValue(m, out var month)
                ? new SummaryLine(m, month.TotalKm, month.BusinessLogged,
                    month.Trips.Select(t => t.Date?.Date).Where(d => d.HasValue).Distinct().Count())
                : new SummaryLine(m, null, null, null))];
    }

    public static Worksheet BuildSummary(DateTime taxYear, IReadOnlyList<LogbookMonth> months, DateTime written)
    {
        var book = Workbook.CreateNew();
        var sheet = book.ActiveSheet;
        book.RenameSheet(sheet, SummarySheetName);
        var lines = SummaryLines(taxYear, months);

        sheet.SetValue("A1", $"Business travel: {TaxYear.NameOf(taxYear)}");
        sheet.Format("A1", s => s with { Bold = true, FontSize = 16 });
        sheet.SetRowHeight(0, 0, 30);
        // Invariant culture keeps English month names whatever the machine's culture.
        sheet.SetValue("A2", $"Written {written.ToString("d MMMM yyyy", System.Globalization.CultureInfo.InvariantCulture)}. " +
            "Private kilometres are not logged.");

        // CellAddress is zero-based: (3, 0) is A4. The headings sit on row 4, the months on rows 5
        // to 16 and the totals on row 17.
        sheet.SetValues(new CellAddress(3, 0), new[] { new object[] { "Month", "Km driven", "Business km", "Business %", "Days with trips" } });
        Band(sheet, "A4:E4", true);
        var last = 4;
        foreach (var line in lines)
        {
            // A month without a sheet writes null cells, so it shows blank rather than 0.
            sheet.SetValues(new CellAddress(last, 0), new object[][]
            {
                [
                    line.Month.ToString("MMMM yyyy", System.Globalization.CultureInfo.InvariantCulture),
                    line.Km is { } k ? (double)k : null,
                    line.Business is { } b ? (double)b : null,
                    line.Share is { } s ? (double)s : null,
                    line.TripDays is { } d ? d : null
                ]
            });
            last++;
        }

        // Months without a sheet count as 0 in the year's totals. The year's share is blank when
        // no km were driven.
        var km = lines.Sum(l => l.Km ?? 0);
        var business = lines.Sum(l => l.Business ?? 0);
        sheet.SetValues(new CellAddress(last, 0),
            new object[][] { ["Year so far", (double)km, (double)business, km > 0 ? (double)(business / km) : null, lines.Sum(l => l.TripDays ?? 0)] });
        Band(sheet, $"A{last + 1}:E{last + 1}", true);

        sheet.Format($"B5:C{last + 1}", s => s with { NumberFormat = KmFormat });
        sheet.Format($"D5:D{last + 1}", s => s with { NumberFormat = "0.0%" });
        sheet.SetColumnWidth(0, 0, 150);
        sheet.SetColumnWidth(1, 4, 110);

        // The range is zero-based like CellAddress: rows 3 to last - 1 and columns 0 to 2. That
        // covers the heading row and the twelve months of Month, Km driven and Business km, and
        // leaves the "Year so far" row out of the chart.
        var chart = sheet.AddChart(new(3, 0, last - 1, 2), ChartKind.Column, "Kilometres per month", null);
        // The chart starts at zero-based row last + 2, leaving one empty row under "Year so far".
        sheet.MoveChart(chart, new(last + 2, 0), 0, 0, 700, 300);
        return sheet;
    }

    /// <summary>The Summary paged for printing, so the preview shows what the export will print.</summary>
    public RenderedDocument PagesOfSummary(Worksheet summary)
    {
        SetPageLayout(summary);
        return SheetPages.Render(summary, book()?.FilePath);
    }

    /// <summary>The active sheet as a PDF, through the same pagination as printing.</summary>
    public int ExportPdf(string path)
    {
        var rendered = PagesOfActive();
        // The PDF is written beside the target and moved over it only once Export returns, so an
        // existing PDF at path is replaced whole or not at all.
        var temp = path + ".tmp";
        StratumReports.Export.PdfExporter.Export(rendered, temp);
        File.Move(temp, path, overwrite: true);
        return rendered.Pages.Count;
    }

    /// <summary>Fits From, To and Reason on the shown sheet.</summary>
    public void FitTextColumns()
    {
        if (Book.ActiveSheet is { } sheet)
            FitTextColumns(sheet);
    }

    /// <summary>Brings From, To and Reason to a width that shows them whole, from the texts the
    /// sheet holds. Only a column that would change is written: assigning a width changes the
    /// file.</summary>
    private static void FitTextColumns(Worksheet sheet)
    {
        // Bottom is zero-based. A sheet whose used range ends at the column names has no trip rows
        // to measure.
        if (sheet.UsedRange is not { } used || used.Bottom < FirstRow - 1)
            return;
        for (var column = 4; column <= 6; column++)   // From, To and Reason
        {
            var texts = new List<string>();
            for (var row = FirstRow - 1; row <= used.Bottom; row++)
                texts.Add(sheet.GetText(new(row, column)));
            var wanted = TextColumnWidth(texts);
            if (sheet.ColumnWidth(column) != wanted)
                sheet.SetColumnWidth(column, column, wanted);
        }
    }

    /// <summary>The PDF's file name: the workbook's name up to "Logbook", or its whole name,
    /// followed by the sheet name.</summary>
    public static string PdfNameFor(string? workbookPath, string sheetName)
    {
        var book = string.IsNullOrWhiteSpace(workbookPath) ? "" : Path.GetFileNameWithoutExtension(workbookPath).Trim();
        if (book.Length == 0)
            return $"Logbook {sheetName}.pdf";

        // A book named "April_Logbook_2025SoFar" exports as "April_Logbook <sheet>.pdf",
        // not under its own full name.
        var stem = book.IndexOf("Logbook", StringComparison.OrdinalIgnoreCase);
        // A book named "Trips 2025" has no "Logbook" and exports as "Trips 2025 - <sheet>.pdf".
        // The match ignores case, but the kept part keeps the book's own casing.
        var name = stem >= 0 ? book[..(stem + "Logbook".Length)] + " " + sheetName : $"{book} - {sheetName}";
        foreach (var invalid in Path.GetInvalidFileNameChars())
            name = name.Replace(invalid, '_');
        return name + ".pdf";
    }

    /// <summary>The width a column of these texts needs to show the longest whole, measured
    /// in Arial 11 and kept between 150 and 400 pixels.</summary>
    public static int TextColumnWidth(IEnumerable<string?> texts)
    {
        using var font = new System.Drawing.Font("Arial", 11);
        var widest = 0;
        foreach (var text in texts)
            if (!string.IsNullOrEmpty(text))
                widest = Math.Max(widest, System.Windows.Forms.TextRenderer.MeasureText(
                    text, font, System.Drawing.Size.Empty,
                    System.Windows.Forms.TextFormatFlags.NoPadding | System.Windows.Forms.TextFormatFlags.NoPrefix).Width);
        // A widest text of 200 px gives ceil(216) + 14 = 230. A widest text of 100 px gives 122,
        // which is raised to 150. No text at all gives 150.
        return Math.Clamp((int)Math.Ceiling(widest * 1.08) + 14, 150, 400);
    }

    /// <summary>Where a new month's sheet goes: before the first month sheet that is later.
    /// A sheet whose name says no month is skipped.</summary>
    private static int InsertPosition(Workbook book, DateTime month)
    {
        for (var i = 0; i < book.Sheets.Count; i++)
            if (LogbookMonth.TryParseSheetName(book.Sheets[i].Name, out var other) && other > month)
                return i;
        return book.Sheets.Count;
    }

    private static void WriteHeader(Worksheet sheet)
    {
        object?[][] header =
        [
            ["Date", "Kilometre reading", null, "Total Business Kms", "Business Travel Details", null, null, "Actual Fuel and Oil Costs (R)", "Actual Repairs and Maintenance Costs (R)", "Total Private Kms"],
            [null, "Opening Kilometres", "Closing Kilometres", null, "From", "To", "Reason", null, null, null]
        ];
        sheet.SetValues(new CellAddress(0, 0), header);

        // The single columns span both header rows; the kilometre reading and the travel
        // details head their sub-columns.
        foreach (var range in new[] { "A1:A2", "B1:C1", "D1:D2", "E1:G1", "H1:H2", "I1:I2", "J1:J2" })
            sheet.Merge(range);

        Band(sheet, "A1:J2", true);
        sheet.Format("A1:J2", s => s with { HAlign = HAlign.Center, VAlign = VAlign.Top, Wrap = true });
        sheet.SetRowHeight(0, 0, 46);
        sheet.SetRowHeight(1, 1, TotalRowPixels);
    }

    private static int WriteLegs(Worksheet sheet, LogbookMonth month)
    {
        if (month.Trips.Count == 0)
            return FirstRow - 1;

        var rows = new List<object?[]>();
        for (var i = 0; i < month.Trips.Count; i++)
        {
            var trip = month.Trips[i];
            var row = FirstRow + i;
            // Only columns A to G are written. Fuel, repairs and private km stay empty but are
            // formatted below.
            rows.Add([
                trip.Date?.ToOADate(),
                i == 0 ? month.OpeningKm : $"=C{row - 1}",
                $"=B{row}+D{row}",          // closing = opening + business km
                trip.BusinessKm,
                Text(trip.From), Text(trip.To), Text(trip.Reason)
            ]);
        }
        sheet.SetValues(new CellAddress(FirstRow - 1, 0), rows);

        var lastLeg = FirstRow + month.Trips.Count - 1;
        // A trip's day-and-date in one cell ("Friday - 2025/01/17").
        sheet.Format($"A{FirstRow}:A{lastLeg}", s => s with { NumberFormat = DateFormat });
        sheet.Format($"B{FirstRow}:D{lastLeg}", s => s with { NumberFormat = KmFormat });
        sheet.Format($"H{FirstRow}:I{lastLeg}", s => s with { NumberFormat = MoneyFormat });
        sheet.Format($"J{FirstRow}:J{lastLeg}", s => s with { NumberFormat = KmFormat });
        return lastLeg;
    }

    /// <summary>A text typed as "=…" would be read as a formula when the workbook is opened
    /// next time; a leading space keeps it text.</summary>
    private static string? Text(string? s) => s is { } && s.StartsWith('=') ? " " + s : s;

    /// <summary>Writes the sum of the business kilometres beneath the trips and the month's
    /// grand total under it, in a dark band.</summary>
    private static void WriteTotals(Worksheet sheet, LogbookMonth month, int lastLeg)
    {
        var totalRow = lastLeg + 1;
        var grandRow = totalRow + 1;
        // With no trips there is no range to sum, so a plain 0 goes in the total.
        var legsMatch = lastLeg >= FirstRow;

        object?[][] totals =
        [
            [TotalLabel, null, null, legsMatch ? $"=SUM(D{FirstRow}:D{lastLeg})" : 0m],   // E, F, G stay blank
            [GrandTotalLabel, null, null, month.TotalKm]
        ];
        sheet.SetValues(new CellAddress(totalRow - 1, 0), totals);
        sheet.Merge($"A{grandRow}:B{grandRow}");
        sheet.Format($"D{totalRow}:D{grandRow}", s => s with { NumberFormat = KmFormat });

        // One band over both totals rows, the labels aligned and indented.
        Band(sheet, $"A{totalRow}:J{grandRow}", true, 14);
        sheet.Format($"A{totalRow}:J{grandRow}", s => s with { VAlign = VAlign.Top });
        sheet.Format($"A{totalRow}:A{grandRow}", s => s with { HAlign = HAlign.Right, Indent = 1 });
        // SetRowHeight takes zero-based rows, hence the minus one on each sheet row.
        sheet.SetRowHeight(totalRow - 1, grandRow - 1, TotalRowPixels);
    }

    // The row height in device-independent pixels: Excel's default 15 points is exactly 20,
    // so a band row taller than that is set tall and the defaults are left alone.
    private const int TotalRowPixels = 32;

    /// <summary>A dark band: black fill, white text, with a white border around its cells.</summary>
    private static void Band(Worksheet sheet, string range, bool bold, int? size = null)
    {
        // Existing bold and font size are kept unless this call asks for bold or a size.
        sheet.Format(range, s => s with { Fill = System.Drawing.Color.Black, FontColor = System.Drawing.Color.White, Bold = bold || s.Bold, FontSize = size ?? s.FontSize });
        sheet.BorderAll(CellRange.Parse(range), LineStyle.Thin, System.Drawing.Color.White);
    }
    /// <summary>Reads a written month back — the odometer supplies the opening and
    /// closing; the sheet supplies the trips, in the order they were written. Returns
    /// null when the month has no sheet yet, so a new month starts empty.</summary>
    public LogbookMonth? Read(Odometer odometer)
    {
        if (book()?[LogbookMonth.SheetNameFor(odometer.Month)] is not { } sheet)
            return null;

        var month = new LogbookMonth(odometer.Month, odometer.OpeningKM, odometer.ClosingKM);
        if (sheet.UsedRange is not { } used || used.Bottom < FirstRow - 1)
            return month;

        for (var row = FirstRow - 1; row <= used.Bottom; row++)
        {
            var cells = Enumerable.Range(0, 10).Select(c => sheet.GetValue(new CellAddress(row, c))).ToArray();
            var label = Label(cells[0]);
            // Reading stops at the first total label, so nothing below the totals is read as a
            // trip.
            if (string.Equals(label, TotalLabel, StringComparison.OrdinalIgnoreCase)
                || string.Equals(label, GrandTotalLabel, StringComparison.OrdinalIgnoreCase))
                break;
            // Fully blank rows are skipped, so a gap between trips yields no empty trip.
            if (cells.All(v => CellValue.IsBlank(v) || v is string s && string.IsNullOrWhiteSpace(s)))
                continue;

            month.Trips.Add(new()
            {
                Date = DateOf(cells[0]),
                BusinessKm = Number(cells[3]) ?? 0,
                From = Label(cells[4]),
                To = Label(cells[5]),
                Reason = Label(cells[6])
            });
        }

        month.Renumber();
        return month;
    }

    /// <summary>Whether a cell holds a trip's date: column A, below the header and above
    /// the totals.</summary>
    public static bool IsTripDateCell(Worksheet sheet, CellAddress cell)
    {
        // Rows here are zero-based, so FirstRow - 1 is sheet row 3.
        if (cell.Column != 0 || cell.Row < FirstRow - 1)
            return false;
        // Any total label at or above the cell puts the cell below the trips. Each call scans
        // every row from the first trip down to the cell.
        for (var row = FirstRow - 1; row <= cell.Row; row++)
        {
            var label = Label(sheet.GetValue(new(row, 0)));
            if (string.Equals(label, TotalLabel, StringComparison.OrdinalIgnoreCase)
                || string.Equals(label, GrandTotalLabel, StringComparison.OrdinalIgnoreCase))
                return false;
        }
        return true;
    }

    /// <summary>A cell's text, empty for an empty cell; what was written as a "=…" text
    /// comes back without the leading space that kept it text.</summary>
    private static string Label(object? v)
    {
        // This reverses Text. Only a leading " =" loses its space; other texts come back
        // unchanged, including ones that start with a space.
        return v is null ? string.Empty : v is string s ? (s.StartsWith(" =", StringComparison.Ordinal) ? s[1..] : s) : CellValue.Text(v);
    }

    private static decimal? Number(object? v) => v switch
    {
        double d when double.IsFinite(d) && Math.Abs(d) < 7.9e27 => (decimal)d,
        string s when decimal.TryParse(s, System.Globalization.NumberStyles.Any,
            System.Globalization.CultureInfo.InvariantCulture, out var d) => d,
        _ => null
    };

    private static DateTime? DateOf(object? v) => v switch
    {
        double d when d > 0 && CellValue.TryDate(d, out var date) => date.Date,
        string s when DateTime.TryParse(s.Contains(" - ") ? s[(s.LastIndexOf(" - ", StringComparison.Ordinal) + 3)..] : s,
            System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out var d) => d.Date,
        _ => null
    };

    /// <summary>One line of the Summary: a month of the tax year, its totals where there are any.</summary>
    public sealed record SummaryLine(DateTime Month, decimal? Km, decimal? Business, int? TripDays)
    {
        /// <summary>
        /// 1200 km with 900 business gives 0.75, shown as 75.0%. The share is null when Km is null
        /// or 0, or Business is null.
        /// </summary>
        public decimal? Share => Km > 0 && Business is { } b ? b / Km.Value : null;
    }

    public const string SummarySheetName = "Summary";
}
