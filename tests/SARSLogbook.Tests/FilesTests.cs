/*
 * Drives the main form's File page, month opening and file dropping end to end against real
 * workbooks on disk. Each test builds a Logbook fixture whose store Lists fills, writes a
 * one-month workbook with WriteBook, and calls Ui.ChooseFile before the command that asks for a
 * path. It then clicks that command through FilePage. Trips reads the March sheet back as one
 * string per leg via Row, so a round trip through saving and opening compares as plain lists of
 * text.
 */
using System.Reflection;
using ClosedXML.Excel;
using SARSLogbook.BusinessObjects;
using SARSLogbook.Forms;
using SARSLogbook.Logic;
using SARSLogbook.Sheets;
using Stratumworx.Sheets;
using Stratumworx.Sheets.Xlsx;
using Stratumworx.UI.Grid;

namespace SARSLogbook.Tests;

public class FilesTests
{
    /// <summary>
    /// The name the first year's workbook is written under; the tax-year test expects the second
    /// book to be named the same way for the following March.
    /// </summary>
    internal const string YearBook = "Logbook March 2025-February 2026.xlsx";
    /// <summary>
    /// A property expression, so every read builds a new Odometer and no test can change another's;
    /// its month runs 10000 to 12000, 2000 km, and is the month WriteBook writes.
    /// </summary>
    internal static Odometer March => new() { Month = new DateTime(2025, 3, 1), OpeningKM = 10000, ClosingKM = 12000 };

    /// <summary>The odometer months of two tax years and one business client.</summary>
    internal static void Lists(SARSLogbook.Data.LogbookFile store)
    {
        // Two March months a year apart, so March 2026 falls in the next tax year and
        // double-clicking it starts another workbook.
        store.Save(new[] { March, new Odometer { Month = new DateTime(2026, 3, 1), OpeningKM = 30000, ClosingKM = 31000 } });
        // Acme is the only listed client, so Bolt, which WriteBook's trips visit, is the one new
        // client a dropped book can give.
        store.Save(new[] { new Client { Origin = "Home", Name = "Acme", Distance = 40, ReturnTo = "Home", ReturnDistance = 40, Use = true } });
    }

    /// <summary>A workbook on disk holding March 2025 with a visit to Bolt there and back.</summary>
    internal static string WriteBook(string path)
    {
        var book = Workbook.CreateNew();
        // The month carries March's readings so the sheet written has its opening and closing
        // kilometres.
        var month = new LogbookMonth(March.Month, March.OpeningKM, March.ClosingKM);
        // Both legs are 55.5 km on the same day, which is why a dropped book later gives Bolt a
        // total trip distance of 111 (55.5 + 55.5).
        month.Trips.Add(new TravelRecord { Date = new DateTime(2025, 3, 4), BusinessKm = 55.5m, From = "Home", To = "Bolt", Reason = "Visit" });
        month.Trips.Add(new TravelRecord { Date = new DateTime(2025, 3, 4), BusinessKm = 55.5m, From = "Bolt", To = "Home", Reason = "Return" });
        new LogbookSheet(() => book).Write(month);
        // A second LogbookSheet over the same book removes the blank default sheet, so the saved
        // file holds only the March 2025 sheet.
        new LogbookSheet(() => book).RemoveBlankDefaultSheet();
        XlsxFile.Save(book, path);
        return path;
    }

    /// <summary>
    /// One leg as text, such as "2025-03-04 55.5 Home&gt;Bolt Visit", so lists of trips compare
    /// with Assert.Equal and show readable differences.
    /// </summary>
    internal static string Row(TravelRecord t) => $"{t.Date:yyyy-MM-dd} {t.BusinessKm} {t.From}>{t.To} {t.Reason}";

    /// <summary>
    /// Reads the March sheet through LogbookSheet.Read with the March odometer; the null-forgiving
    /// operator means a book without that sheet fails here.
    /// </summary>
    static List<string> Trips(Workbook book) => [.. new LogbookSheet(() => book).Read(March)!.Trips.Select(Row)];

    /// <summary>A command on the File page.</summary>
    internal static void FilePage(MainForm form, string command)
    {
        // The backstage is opened first so its Menu control exists to be found.
        form.Backstage.Open();
        // The File page draws its column itself: the command is clicked where it is drawn.
        var menu = Ui.Find<Control>(form.Backstage, c => c.GetType().Name == "Menu")!;
        // Rows is a non-public instance method reached by reflection; it yields each drawn row's
        // bounds together with its entry.
        var rows = (System.Collections.IEnumerable)menu.GetType().GetMethod("Rows", BindingFlags.NonPublic | BindingFlags.Instance)!.Invoke(menu, null)!;
        // Takes the first row whose entry is a backstage item with exactly the command's text,
        // ellipsis included, so "Open…" must be passed with the single … character.
        var (bounds, _) = rows.Cast<(System.Drawing.Rectangle Bounds, object? Entry)>().First(r => r.Entry is Stratumworx.UI.StratumBackstageItem { Text: var text } && text == command);
        // Raises a left mouse-up 60 pixels in from the row's left edge at its vertical middle, a
        // point inside the drawn row.
        typeof(Control).GetMethod("OnMouseUp", BindingFlags.NonPublic | BindingFlags.Instance)!
            .Invoke(menu, [new MouseEventArgs(MouseButtons.Left, 1, bounds.X + 60, bounds.Y + bounds.Height / 2, 0)]);
    }

    [Fact]
    public void Open_Save_Save_As_and_New_Logbook_keep_the_months_the_backups_and_the_recent_list() => Ui.Run(() =>
    {
        // BackupCount is settled at 2 and the store filled by Lists before the form is built.
        using var logbook = new Logbook(settle: s => s.BackupCount = 2, fill: Lists);
        var form = logbook.Form;
        var first = WriteBook(logbook.PathOf(YearBook));
        // The trips as written, read straight from disk, become the expected list that the final
        // reopening of the copy is compared with.
        var trips = Trips(XlsxFile.Load(first));
        logbook.Settings.WorkbookPath = first;

        Ui.ChooseFile(first);
        FilePage(form, "Open…");
        Assert.Equal(first, form.Book!.FilePath);
        Assert.False(form.Book.IsDirty);

        // The way back was longer.
        form.Book.ActiveSheet!.SetValue("D4", 60.5);
        trips[1] = "2025-03-04 60.5 Bolt>Home Return";
        // Autosave returns true for the changed book; the real save after it must leave one backup
        // of the first file and no pending safety copy.
        Assert.True(form.Autosave());
        form.SaveButton.PerformClick();
        Assert.False(form.Book.IsDirty);
        Assert.Single(form.SafetyFolders.BackupsOf(first));
        Assert.Empty(form.SafetyFolders.Pending());

        var copy = logbook.PathOf("Copy.xlsx");
        Ui.ChooseFile(copy);
        FilePage(form, "Save As…");
        Assert.Equal(copy, form.Book.FilePath);
        Assert.Equal(copy, logbook.Settings.WorkbookPath);
        // The path just saved leads the recent list, with the opened year book after it.
        Assert.Equal(["Copy.xlsx", YearBook], form.RecentRows().Select(r => r.Name));
        // Another reader finds the totals already worked out.
        using (var other = new XLWorkbook(copy))
            Assert.Equal(116.0, other.Worksheet("March 2025").Cell("D5").CachedValue.GetNumber());

        var next = logbook.PathOf("Next.xlsx");
        Ui.ChooseFile(next);
        FilePage(form, "New Logbook…");
        Assert.Equal(next, form.Book.FilePath);
        // A new logbook holds only the default Sheet1 and is on disk at once.
        Assert.Equal(["Sheet1"], form.Book.Sheets.Select(s => s.Name));
        Assert.True(File.Exists(next));

        Ui.ChooseFile(copy);
        FilePage(form, "Open…");
        // Reopening the copy must give the trips with the edited 60.5 km leg and the month sheet's
        // LogbookSheet.PageFooter, so Save As kept both.
        Assert.Equal(trips, Trips(form.Book));
        Assert.Equal(LogbookSheet.PageFooter, form.Book["March 2025"]!.PageSetup.Footer);
        Assert.False(form.Book.IsDirty);
    });

    [Fact]
    public void A_recovery_copy_of_a_changed_book_is_offered_at_the_next_start_and_opens_over_its_file() => Ui.Run(() =>
    {
        using var logbook = new Logbook(fill: Lists);
        var path = WriteBook(logbook.PathOf(YearBook));
        logbook.Settings.WorkbookPath = path;
        Ui.ChooseFile(path);
        FilePage(logbook.Form, "Open…");
        // H3 lies on the first trip row; the change leaves the book dirty, so Autosave has a
        // recovery copy to write.
        logbook.Form.Book!.ActiveSheet!.SetValue("H3", 99.0);
        Assert.True(logbook.Form.Autosave());

        var offered = new List<string?>();
        // A second form over the same store and settings acts as the next start; RecoverForTest
        // records each offered copy's original path and accepts it.
        using var again = new MainForm(logbook.Store, logbook.Settings) { RecoverForTest = c => { offered.Add(c.Original); return true; } };
        again.Show();
        // Waits until a recovery has been offered and the form has finished loading.
        Ui.Pump(() => offered.Count > 0 && again.Loaded);

        Assert.Equal([path], offered);
        Assert.Equal(path, again.Book!.FilePath);
        // The recovered book opens under its original path yet stays dirty, since its changes were
        // never saved there.
        Assert.True(again.Book.IsDirty);
        // CellAddress is zero-based, row then column, so (2, 7) is H3, the cell changed above.
        Assert.Equal(99.0, again.Book.ActiveSheet!.GetValue(new CellAddress(2, 7)));
    });

    [Fact]
    public void A_month_of_another_tax_year_starts_that_years_workbook_and_the_first_year_opens_again() => Ui.Run(() =>
    {
        using var logbook = new Logbook(fill: Lists);
        var form = logbook.Form;
        var first = WriteBook(logbook.PathOf(YearBook));
        logbook.Settings.WorkbookPath = first;
        Ui.ChooseFile(first);
        FilePage(form, "Open…");

        var second = logbook.PathOf("Logbook March 2026-February 2027.xlsx");
        // Queues "Start it" for the prompt about a month outside this book's tax year, then the
        // path for the new book.
        Ui.Press("Start it");
        Ui.ChooseFile(second);
        // Row 1 is March 2026; it is focused first so the double click acts on that row.
        form.OdometerGrid.FocusedRowHandle = 1;
        Ui.DoubleClick(form.OdometerGrid, 1);
        Assert.Equal(second, form.Book!.FilePath);
        Assert.Equal(["March 2026"], form.Book.Sheets.Select(s => s.Name));

        // Asked to open the first year's book, then not to save the second's changes.
        Ui.Answer<Form>(f => { Ui.Press("No"); Ui.Find<Button>(f, b => b.Text == "Open it")!.PerformClick(); },
            f => Ui.Find<Button>(f, b => b.Text == "Open it") != null);
        // Row 0 is March 2025, in the first book's tax year.
        form.OdometerGrid.FocusedRowHandle = 0;
        Ui.DoubleClick(form.OdometerGrid, 0);
        Assert.Equal(first, form.Book!.FilePath);
        Assert.Equal("March 2025", form.Book.ActiveSheet!.Name);
    });

    [Fact]
    public void A_dropped_logbook_gives_its_new_clients_or_opens() => Ui.Run(() =>
    {
        using var logbook = new Logbook(fill: Lists);
        var dropped = WriteBook(logbook.PathOf(YearBook));
        // how is the button index ChoiceForTest returns for the drop prompt: 0 takes the book's
        // clients, 1 opens the book.
        var how = 0;
        logbook.Form.ChoiceForTest = (_, buttons) => how;

        // Queues "Add 1" for the confirmation of the one new client, Bolt.
        Ui.Press("Add 1");
        logbook.Form.DropFiles([dropped]);
        Assert.Contains(logbook.Store.Load<Client>(), c => c.Name == "Bolt" && c.TotalTripDistance == 111m);

        how = 1;
        logbook.Form.DropFiles([dropped]);
        Assert.Equal(dropped, logbook.Form.Book!.FilePath);
        Assert.Equal("March 2025", logbook.Form.Book!.ActiveSheet!.Name);
    });
}
