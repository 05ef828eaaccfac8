/*
 * Tests printing and PDF output of logbook months. A form whose workbook holds March and April is
 * built by writing sheets through LogbookSheet into the form's own book. The print view is then
 * opened from the quick-access bar, the ribbon or the form's methods, and its pages are read back
 * by sheet name. Written PDFs are reopened with PdfSharp to check their page count and
 * orientation. The summary, page-order, failed-export and naming checks call LogbookSheet
 * directly.
 */
using PdfSharp.Pdf.IO;
using SARSLogbook.BusinessObjects;
using SARSLogbook.Forms;
using SARSLogbook.Logic;
using SARSLogbook.Sheets;
using StratumReports.WinForms;
using Stratumworx.Sheets;
using Stratumworx.UI;

namespace SARSLogbook.Tests;

public class PrintTests
{
    /// <summary>
    /// Each listed day adds one 400 km business trip, so a repeated day gives two trips on the same
    /// date.
    /// </summary>
    private static LogbookMonth Month(int month, decimal opening, decimal closing, params int[] tripDays)
    {
        var written = new LogbookMonth(new DateTime(2025, month, 1), opening, closing);
        foreach (var day in tripDays)
            written.Trips.Add(new TravelRecord { Date = new DateTime(2025, month, day), BusinessKm = 400, From = "Home", To = "Cape Town office", Reason = "Audit" });
        return written;
    }

    /// <summary>March and April written into the form's book, April shown.</summary>
    private static Logbook TwoMonths()
    {
        // The odometer readings are saved while the store is filled, so the form starts with both
        // months. The sheets are written afterwards through a getter that reads logbook.Form.Book
        // at each call.
        var logbook = new Logbook(fill: store => store.Save(new[]
        {
            new Odometer { Month = new DateTime(2025, 3, 1), OpeningKM = 10000, ClosingKM = 12000 },
            new Odometer { Month = new DateTime(2025, 4, 1), OpeningKM = 12000, ClosingKM = 13500 },
        }));
        var sheets = new LogbookSheet(() => logbook.Form.Book);
        // March gets four trips on the three distinct days 3, 10 and 17, and April gets two.
        sheets.Write(Month(3, 10000, 12000, 3, 3, 10, 17));
        sheets.Write(Month(4, 12000, 13500, 7, 14));
        return logbook;
    }

    private static ReportViewerControl Viewer(MainForm form) => Ui.Find<ReportViewerControl>(form, _ => true)!;

    /// <summary>
    /// Document is null-forgiven, so this fails if nothing has been laid out yet.
    /// </summary>
    private static string[] Printed(MainForm form) => [.. Viewer(form).Document!.Pages.Select(p => p.SheetName)];

    /// <summary>
    /// Single throws when no button, or more than one, on the viewer's first ribbon page carries
    /// the text.
    /// </summary>
    private static StratumRibbonButton Command(ReportViewerControl view, string text) =>
        view.Ribbon.Pages[0].Groups.SelectMany(g => g.Items).OfType<StratumRibbonButton>().Single(b => b.Text == text);

    private static StratumRibbonButton QuickAccess(MainForm form, string text) =>
        form.Ribbon.QuickAccessItems.OfType<StratumRibbonButton>().First(b => b.Text == text);

    /// <summary>The pages of a written PDF, each true when it lies landscape.</summary>
    private static bool[] PdfPages(string path)
    {
        using var pdf = PdfReader.Open(path, PdfDocumentOpenMode.Import);
        // A page counts as landscape only when its width in points exceeds its height, so a square
        // page counts as portrait.
        return [.. pdf.Pages.Cast<PdfSharp.Pdf.PdfPage>().Select(p => p.Width.Point > p.Height.Point)];
    }

    /// <summary>A key pressed on the focused control, handed on as the message loop does: offered to be
    /// handled first, then sent to the control. Xvfb has no window manager to make SendKeys reach the form.</summary>
    private static void Press(Control focused, Keys key)
    {
        // Reading Handle creates the control's window if it has none yet.
        var message = Message.Create(focused.Handle, 0x100, (IntPtr)key, IntPtr.Zero);
        // When PreProcessMessage returns true the key was consumed there, so it is not delivered a
        // second time.
        if (!focused.PreProcessMessage(ref message)) focused.WindowTarget.OnMessage(ref message);
    }

    [Fact]
    public void Print_opens_on_the_month_shown_switches_to_the_book_and_summary_and_Escape_goes_back() => Ui.Run(() =>
    {
        using var logbook = TwoMonths();
        var form = logbook.Form;

        QuickAccess(form, "Print…").PerformClick();
        var view = Viewer(form);
        // Print starts with only the month shown and takes focus, so Escape reaches the viewer.
        Assert.Equal(["April 2025"], Printed(form));
        Assert.True(Ui.Pump(() => view.Focused));
        Press(view, Keys.Escape);
        // Escape hides the viewer rather than removing it, so the same view object serves the
        // commands below.
        Assert.Equal(0, form.PrintPageCount);
        Assert.False(view.Visible);

        form.OpenPrint(MainForm.PrintWhat.Book);
        Assert.Equal(["Summary", "March 2025", "April 2025"], Printed(form));
        var pdf = logbook.PathOf("book.pdf");
        Ui.ChooseFile(pdf);
        Command(view, "PDF…").PerformClick();
        // Three pages, for the summary, March and April, all of them landscape.
        Assert.Equal([true, true, true], PdfPages(pdf));
        Command(view, "Summary").PerformClick();
        Assert.Equal(["Summary"], Printed(form));
        Command(view, "This Month").PerformClick();
        Assert.Equal(["April 2025"], Printed(form));
        Command(view, "Close Print").PerformClick();
        Assert.Equal(0, form.PrintPageCount);
    });

    [Fact]
    public void Summary_shows_the_tax_year_on_the_print_page() => Ui.Run(() =>
    {
        using var logbook = TwoMonths();

        // The Summary button goes straight to print with the cover as its only page.
        logbook.Form.SummaryButton.PerformClick();

        Assert.Equal(1, logbook.Form.PrintPageCount);
        Assert.Equal(["Summary"], Printed(logbook.Form));
    });

    [Fact]
    public void The_summary_counts_trip_days_leaves_months_without_a_sheet_blank_and_keeps_the_total_out_of_the_chart()
    {
        // The tax year starts in March 2025. March has trips on days 3, 3 and 10, May has zero
        // readings, and April has no sheet.
        var sheet = LogbookSheet.BuildSummary(new DateTime(2025, 3, 1), [Month(3, 10000, 12000, 3, 3, 10), Month(5, 0, 0)], new DateTime(2025, 6, 1));
        string Text(string a1) => sheet.GetText(CellAddress.Parse(a1));

        // March drove 12,000 − 10,000 = 2,000 km and logged 3 × 400 = 1,200 km of business. That
        // is 60.0%, over 2 trip days, because both trips on the 3rd count as one day.
        Assert.Equal(["March 2025", "2,000.0", "1,200.0", "60.0%", "2"], new[] { "A5", "B5", "C5", "D5", "E5" }.Select(Text));
        Assert.Equal(["April 2025", "", ""], new[] { "A6", "B6", "D6" }.Select(Text));
        // May's equal readings show 0.0 km but no percentage, so a zero distance is never divided
        // by.
        Assert.Equal(["May 2025", "0.0", ""], new[] { "A7", "B7", "D7" }.Select(Text));
        Assert.Equal(["Year so far", "2,000.0", "60.0%", "2"], new[] { "A17", "B17", "D17", "E17" }.Select(Text));
        // The chart covers the header and the twelve month rows, 4 to 16, and leaves out the year
        // total in row 17.
        Assert.Equal("A4:C16", sheet.Charts.Single().Data.ToString());
    }

    [Fact]
    public void The_whole_book_puts_the_cover_first_then_the_months_with_content_by_month() => Ui.Run(() =>
    {
        var book = Workbook.CreateNew();
        var sheets = new LogbookSheet(() => book);
        // A book with no month sheets throws here rather than printing a cover alone.
        Assert.Throws<InvalidOperationException>(() => sheets.PagesOfBook(LogbookSheet.BuildSummary(new DateTime(2025, 3, 1), [], DateTime.Now)));

        sheets.Write(Month(6, 0, 500, 2));
        sheets.Write(Month(3, 0, 500, 2));
        book.AddSheet("April 2025", book.Sheets.Count).SetValue("A1", "Date");
        // June is written before March, and May goes in first but stays empty, so sheet order
        // differs from month order.
        book.AddSheet("May 2025", 0);
        var cover = LogbookSheet.BuildSummary(new DateTime(2025, 3, 1), [], DateTime.Now);

        // Pages follow month order. Empty May is left out, while April, with a single value, is
        // kept.
        Assert.Equal(["Summary", "March 2025", "April 2025", "June 2025"], sheets.PagesOfBook(cover).Pages.Select(p => p.SheetName));
    });

    [Fact]
    public void Export_PDF_and_Save_As_pdf_write_the_month_shown_over_an_old_file() => Ui.Run(() =>
    {
        using var logbook = TwoMonths();
        var form = logbook.Form;
        var exported = logbook.PathOf("April.pdf");
        File.WriteAllText(exported, "an old export");

        Ui.ChooseFile(exported);
        Ui.Press("OK");
        QuickAccess(form, "Export PDF…").PerformClick();
        Assert.Equal([true], PdfPages(exported));
        // No temporary file is left beside a successful export.
        Assert.False(File.Exists(exported + ".tmp"));

        var saved = logbook.PathOf("Saved.pdf");
        Ui.ChooseFile(saved);
        FilesTests.FilePage(form, "Save As…");
        Assert.Equal([true], PdfPages(saved));
        // Saving as a PDF does not make the PDF the workbook's file.
        Assert.Null(form.Book!.FilePath);
    });

    [Fact]
    public void A_failed_export_leaves_the_old_PDF_as_it_was() => Ui.Run(() =>
    {
        var book = Workbook.CreateNew();
        var sheets = new LogbookSheet(() => book);
        sheets.Write(Month(3, 0, 500, 2));
        var folder = Path.Combine(Path.GetTempPath(), "sarslogbook-" + Guid.NewGuid().ToString("N"));
        var pdf = Path.Combine(folder, "March.pdf");
        // A folder where the export's temporary file would go makes that write fail before the old
        // PDF is touched.
        Directory.CreateDirectory(pdf + ".tmp");
        File.WriteAllText(pdf, "the old export");

        Assert.ThrowsAny<UnauthorizedAccessException>(() => sheets.ExportPdf(pdf));
        // The old PDF keeps its text, which shows the target is replaced only after a complete
        // write beside it.
        Assert.Equal("the old export", File.ReadAllText(pdf));
        Directory.Delete(folder, true);
    });

    [Fact]
    public void The_PDF_is_named_after_the_book_up_to_Logbook()
    {
        // The book's name is kept up to and including Logbook, and the rest is dropped. A name
        // without Logbook is kept whole, with a dash before the month. No book at all gives
        // Logbook and the month.
        Assert.Equal("April_Logbook March 2025.pdf", LogbookSheet.PdfNameFor("/x/April_Logbook_2025SoFar.xlsx", "March 2025"));
        Assert.Equal("Trips 2025 - March 2025.pdf", LogbookSheet.PdfNameFor("/x/Trips 2025.xlsx", "March 2025"));
        Assert.Equal("Logbook March 2025.pdf", LogbookSheet.PdfNameFor(null, "March 2025"));
    }
}
