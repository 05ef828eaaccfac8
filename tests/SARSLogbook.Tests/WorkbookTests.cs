/*
 * Covers Create Logbook's wizard, the checks pane and odometer edits against an open workbook.
 * WizardForTest replaces the wizard's showing, so the test steps through its four pages and then
 * compares each written sheet with the wizard's plan. The other tests change a sheet cell or an
 * odometer reading, then look for the findings and summaries that follow from it.
 */
using SARSLogbook.BusinessObjects;
using SARSLogbook.Forms;
using SARSLogbook.Sheets;
using Stratumworx.Sheets;
using Stratumworx.UI.Grid;

namespace SARSLogbook.Tests;

public class WorkbookTests
{
    [Fact]
    public void Create_Logbook_walks_the_wizard_and_writes_each_chosen_month_with_its_trips_formulas_and_totals() => Ui.Run(() =>
    {
        var months = new[]
        {
            new Odometer { Month = new DateTime(2025, 3, 1), OpeningKM = 10000, ClosingKM = 12000 },
            new Odometer { Month = new DateTime(2025, 4, 1), OpeningKM = 12000, ClosingKM = 13500 },
            new Odometer { Month = new DateTime(2025, 5, 1), OpeningKM = 13500, ClosingKM = 14500 },
        };
        using var logbook = new Logbook(fill: store =>
        {
            store.Save(months);
            store.Save(new[] { new Client { Origin = "Home", Name = "Acme", Distance = 40, ReturnTo = "Office", ReturnDistance = 35.5m, Use = true } });
        });
        var form = logbook.Form;
        // March and April are chosen in the odometer list; May is left for later.
        var odometerRows = Ui.Find<DataGridView>(form.OdometerGrid, _ => true)!.Rows;
        // Only months selected in the odometer grid become sheets.
        odometerRows[0].Selected = odometerRows[1].Selected = true;
        odometerRows[2].Selected = false;
        var steps = new List<int>();
        CreateLogbookWizard? wizard = null;
        string? firstHeading = null;
        // The hook shows the wizard without blocking and records its first heading. It notes the
        // step before each of four NextPage calls and returns the wizard's DialogResult as the
        // outcome of showing it.
        form.WizardForTest = w =>
        {
            wizard = w;
            w.Show();
            firstHeading = Ui.Find<Label>(w, l => l.Text.StartsWith("1 of 4"))?.Text;
            for (var i = 0; i < 4; i++) { steps.Add(w.Step); w.NextPage(); }
            return w.DialogResult;
        };

        form.CreateButton.PerformClick();

        Assert.Equal([0, 1, 2, 3], steps);
        Assert.Equal("1 of 4: The tax year and its months", firstHeading);
        Assert.Equal(["March 2025", "April 2025"], form.Book!.Sheets.Select(s => s.Name));
        var logbookSheet = new LogbookSheet(() => form.Book);
        // Zip stops at the shorter list, so May, never chosen, has no plan and drops out.
        foreach (var (plan, odometer) in wizard!.Plans.Zip(months, (p, o) => (p, o)))
        {
            Assert.NotEmpty(plan.Trips);
            Assert.Equal(plan.Trips.Select(FilesTests.Row), logbookSheet.Read(odometer)!.Trips.Select(FilesTests.Row));

            var sheet = form.Book[plan.SheetName]!;
            // Trips start at zero-based row 2, so with n trips the last one sits at row n + 1,
            // with the business and total rows under it.
            var last = 1 + plan.Trips.Count;
            // The second trip's opening, B4, is the first trip's closing, C3, chaining each row to
            // the one before.
            Assert.Equal("=C3", sheet.GetFormula(new CellAddress(3, 1)));
            Assert.Equal($"=B{last + 1}+D{last + 1}", sheet.GetFormula(new CellAddress(last, 2)));
            // Because every row chains, the last closing equals the month's opening plus all
            // business km logged.
            Assert.Equal((double)(odometer.OpeningKM + plan.BusinessLogged), sheet.GetValue(new CellAddress(last, 2)));
            Assert.Equal((double)plan.BusinessLogged, sheet.GetValue(new CellAddress(last + 1, 3)));
            Assert.Equal((double)plan.TotalKm, sheet.GetValue(new CellAddress(last + 2, 3)));
        }
        // The new book counts as changed until it is saved.
        Assert.True(form.Book.IsDirty);
    });

    [Fact]
    public void Checks_follow_a_change_to_the_sheet_and_a_double_click_goes_to_the_finding() => Ui.Run(() =>
    {
        using var logbook = new Logbook(fill: store =>
        {
            FilesTests.Lists(store);
            store.Save(new[] { new ExcludedDate { ExDate = new DateTime(2025, 3, 10), Reason = "Leave" } });
        });
        var form = logbook.Form;
        var path = FilesTests.WriteBook(logbook.PathOf(FilesTests.YearBook));
        logbook.Settings.WorkbookPath = path;
        Ui.ChooseFile(path);
        FilesTests.FilePage(form, "Open…");
        form.RunChecks();
        Assert.DoesNotContain(form.Findings, f => f.Text.Contains("Leave"));

        // The way back moves to a day of leave.
        var sheet = form.Book!.ActiveSheet!;
        // The date goes in as an OLE Automation number, the numeric form in which the sheet holds
        // it.
        sheet.SetValue(new CellAddress(3, 0), new DateTime(2025, 3, 10).ToOADate());
        Assert.True(Ui.Pump(() => form.Findings.Any(f => f.Text.Contains("Leave"))));

        sheet.Select("A1");
        var finding = form.Findings.ToList().FindIndex(f => f.Text.Contains("Leave"));
        // The finding's position in the list is the grid row double-clicked.
        Ui.DoubleClick(Ui.Find<StratumGrid>(form, g => g.Name == "_gridChecks")!, finding);
        Assert.Equal("March 2025", form.Book.ActiveSheet!.Name);
        // The selection spans the finding's row across columns 0 to 9.
        Assert.Equal(new CellRange(3, 0, 3, 9).ToString(), form.Book.ActiveSheet.Selection.ToString());
    });

    [Fact]
    public void A_closing_typed_below_its_opening_shows_in_the_summary_and_the_month_shown_and_gives_the_odometers_error_alone() => Ui.Run(() =>
    {
        using var logbook = new Logbook(fill: store => store.Save(new[] { FilesTests.March }));
        var form = logbook.Form;
        var grid = form.OdometerGrid;
        Ui.DoubleClick(grid, 0);
        form.RunChecks();

        grid.ShowEditor(0, grid.Columns["ClosingKM"]!);
        // The closing is typed with thousands separators, as the n0 format gives it.
        Ui.Type(grid, 9000m.ToString("n0"));

        Assert.True(Ui.Pump(() => form.Findings.Any(f => f.Text.Contains("is below the opening"))));
        // No finding mentioning 80% appears beside the odometer error.
        Assert.DoesNotContain(form.Findings, f => f.Text.Contains("80%"));
        Assert.Equal($"Last: Mar 2025, {9000m:n0} km", form.Navigation.AllItems.First(i => i.Text == "Odometer").Summary);
        Assert.True(MonthTests.Shows(form, $"March 2025: {-1000m:n0} km"));
    });
}
