/*
 * Tests an open month: its sheet, the ribbon figures, adding trips, shuffling, sorting, the trips
 * list, status-bar sums, the calendar and sheet renaming. Open fills the store with March 2025's
 * 2000 km readings, four clients and Human Rights Day as an excluded date; OpenMarch double-clicks
 * that month and adds Acme and Bolt visits in turn from the Clients list. Call raises protected
 * handlers such as OnKeyDown and OnDateSelected by reflection, and Told queues an answer to the
 * next message box and returns what it said once read. Shows and Dates read the ribbon texts and
 * the shown month's trip dates.
 */
using System.Reflection;
using SARSLogbook.BusinessObjects;
using SARSLogbook.Forms;
using Stratumworx.Sheets;
using Stratumworx.UI;
using Stratumworx.UI.Grid;

namespace SARSLogbook.Tests;

public class MonthTests
{
    private static readonly DateTime March = new(2025, 3, 1);
    private static readonly DateTime HumanRightsDay = new(2025, 3, 21);

    /// <summary>March 2025's readings, business clients near and far, a private one and a public holiday.</summary>
    private static Logbook Open() => new(fill: store =>
    {
        // 2000 km for the month; 80% of it, 1600 km, is the business share the ribbon and refusal
        // tests work from.
        store.Save(new[] { new Odometer { Month = March, OpeningKM = 10000, ClosingKM = 12000 } });
        // Durban there and back is 1800 km, more than 1600, so adding it is refused; Gym has Use
        // false and is refused as private.
        store.Save(new[]
        {
            new Client { Origin = "Home Office", Name = "Acme", Distance = 40, ReturnTo = "Home Office", ReturnDistance = 40, Use = true },
            new Client { Origin = "Home Office", Name = "Bolt", Distance = 25, ReturnTo = "Home Office", ReturnDistance = 25, Use = true },
            new Client { Origin = "Home Office", Name = "Durban", Distance = 900, ReturnTo = "Home Office", ReturnDistance = 900, Use = true },
            new Client { Origin = "Home Office", Name = "Gym", Distance = 5, Use = false },
        });
        store.Save(new[] { new ExcludedDate { ExDate = HumanRightsDay, Reason = "Human Rights Day" } });
    });

    /// <summary>March opened from the odometer list, with visits to Acme and Bolt in turn.</summary>
    private static Logbook OpenMarch(int visits = 2)
    {
        var logbook = Open();
        Ui.DoubleClick(logbook.Form.OdometerGrid, 0);
        var clients = List(logbook.Form, "Clients");
        // Even visits go to Acme and odd ones to Bolt; each visit adds an outward and a return
        // leg.
        for (var i = 0; i < visits; i++) Ui.DoubleClick(clients, RowOf(clients, i % 2 == 0 ? "Acme" : "Bolt"));
        return logbook;
    }

    /// <summary>
    /// The row whose item reads as the name; First throws if no row matches.
    /// </summary>
    private static int RowOf(StratumGrid grid, string name) => Enumerable.Range(0, grid.RowCount).First(i => grid.GetRow(i)?.ToString() == name);

    /// <summary>
    /// Asks for the non-public instance method taking exactly the event args' runtime type, so
    /// overloads are told apart.
    /// </summary>
    private static void Call(Control control, string method, EventArgs e) =>
        control.GetType().GetMethod(method, BindingFlags.Instance | BindingFlags.NonPublic, null, [e.GetType()], null)!.Invoke(control, [e]);

    /// <summary>A day clicked on the calendar.</summary>
    private static void Pick(MainForm form, DateTime day) => Call(form.Calendar, "OnDateSelected", new DateRangeEventArgs(day, day));

    private static void Key(Control control, Keys key) => Call(control, "OnKeyDown", new KeyEventArgs(key));

    private static StratumGrid List(MainForm form, string name)
    {
        var item = form.Navigation.AllItems.First(i => i.Text == name);
        form.Navigation.SelectedItem = item;
        // Selecting the navigation item shows its list; the item's Tag holds that list's grid.
        return (StratumGrid)item.Tag!;
    }

    /// <summary>Whether the ribbon's month figures read so.</summary>
    internal static bool Shows(MainForm form, string text) => form.Ribbon.Pages.SelectMany(p => p.Groups)
        .SelectMany(g => g.Items).OfType<StratumRibbonText>().Any(t => t.Text == text);

    /// <summary>Answers the next message box of that caption with its first button and hands back what it said.</summary>
    private static Func<string?> Told(string caption = "SARS Logbook")
    {
        string? said = null;
        // The box's first Label holds the message and its first Button is pressed; said stays null
        // until the box has shown, so the returned function is called after the action.
        Ui.Answer<Form>(f => { said = Ui.Find<Label>(f, _ => true)!.Text; Ui.Find<Button>(f, _ => true)!.PerformClick(); }, f => f.Text == caption);
        return () => said;
    }

    private static List<DateTime?> Dates(MainForm form) => form.MonthShown!.Trips.Select(t => t.Date).ToList();

    private static void AllOnWorkingDays(MainForm form)
    {
        Assert.Equal(Dates(form).OrderBy(d => d), Dates(form));
        // A working day here is a Monday to Friday in March other than Human Rights Day, and the
        // dates must already be in order.
        Assert.All(Dates(form), d => Assert.True(d!.Value.Month == 3 && d.Value.DayOfWeek is not (DayOfWeek.Saturday or DayOfWeek.Sunday) && d != HumanRightsDay));
    }

    [Fact]
    public void A_double_clicked_month_opens_on_the_sheet_with_its_figures_on_the_ribbon() => Ui.Run(() =>
    {
        using var logbook = Open();
        Ui.DoubleClick(logbook.Form.OdometerGrid, 0);

        Assert.Equal("March 2025", logbook.Form.Book!.ActiveSheet!.Name);
        Assert.True(logbook.Form.MonthToolsPage.Visible);
        // The month's 2000 km and its whole 1600 km business share still to log.
        Assert.True(Shows(logbook.Form, $"March 2025: {2000m:n0} km"));
        Assert.True(Shows(logbook.Form, $"Business: {1600m:n1} km still to log"));
    });

    [Fact]
    public void Add_Trip_puts_a_visit_on_a_free_working_day_from_the_button_or_a_client_double_click() => Ui.Run(() =>
    {
        using var logbook = OpenMarch(visits: 1);
        Ui.Button(logbook.Form, "Add Trip: Acme").PerformClick();

        var trips = logbook.Form.MonthShown!.Trips;
        // Two Acme visits give four legs, each out to Acme and back to Home Office.
        Assert.Equal(["Acme", "Home Office", "Acme", "Home Office"], trips.Select(t => t.To));
        Assert.Equal(2, trips.Select(t => t.Date).Distinct().Count());
        AllOnWorkingDays(logbook.Form);
        // Four 40 km legs make 160, so the last closes at 10000 + 160 = 10160 and 1600 - 160 =
        // 1440 is left to log.
        Assert.Equal(10160m, trips.Last().ClosingKM);
        Assert.True(Shows(logbook.Form, $"Business: {1440m:n1} km still to log"));
    });

    [Fact]
    public void Add_Trip_refuses_a_private_client_and_a_trip_past_the_months_business_share() => Ui.Run(() =>
    {
        using var logbook = OpenMarch(visits: 0);
        var clients = List(logbook.Form, "Clients");
        // Told is set up before each double click so the box it raises is answered and read.
        var said = Told();
        Ui.DoubleClick(clients, RowOf(clients, "Gym"));
        Assert.Contains("Gym is not a business client", said());
        said = Told();
        Ui.DoubleClick(clients, RowOf(clients, "Durban"));
        Assert.Contains("over 80% of the month", said());
        Assert.Empty(logbook.Form.MonthShown!.Trips);
    });

    [Fact]
    public void Shuffle_and_Complete_write_the_arrangement_the_preview_settled_on() => Ui.Run(() =>
    {
        using var logbook = OpenMarch();
        ChangePreviewDialog.Plan? shown = null;
        string? ok = null;
        // The preview shuffles once more, and the arrangement it then holds and its OK text are
        // kept to compare with what is written.
        logbook.Form.PreviewForTest = d => { d.ShuffleAgain(); shown = d.Chosen; ok = d.OkText; return DialogResult.OK; };
        logbook.Form.ShuffleButton.PerformClick();
        Assert.Equal(shown!.Month.Trips.Select(t => t.Date), Dates(logbook.Form));
        Assert.Matches(@"^(Use \d new days?|Keep these dates)$", ok);
        AllOnWorkingDays(logbook.Form);

        var before = Dates(logbook.Form);
        // A cancelled preview must leave the dates unchanged.
        logbook.Form.PreviewForTest = d => DialogResult.Cancel;
        Ui.Button(logbook.Form, "Complete").PerformClick();
        Assert.Equal(before, Dates(logbook.Form));
        logbook.Form.PreviewForTest = d => { shown = d.Chosen; return DialogResult.OK; };
        Ui.Button(logbook.Form, "Complete").PerformClick();
        Assert.Equal(shown.Month.Trips.Select(t => t.Date), Dates(logbook.Form));
        // After Complete the odometer list is shown again.
        Assert.Equal("odometer", logbook.Form.ListShown);
    });

    [Fact]
    public void Sort_by_Date_puts_a_redated_leg_in_order_and_keeps_it_selected() => Ui.Run(() =>
    {
        using var logbook = OpenMarch();
        var sheet = logbook.Form.Book!.ActiveSheet!;
        // The last leg moves to Saturday the 1st, a day no planned trip takes.
        sheet.SetValue(new CellAddress(5, 0), March.ToOADate());
        // A6 is selected so Sort by Date has a leg to keep selected as it moves.
        sheet.Select(CellRange.Parse("A6"), new CellAddress(5, 0));
        Ui.Button(logbook.Form, "Sort by Date").PerformClick();

        Assert.Equal(March, Dates(logbook.Form)[0]);
        Assert.Equal(Dates(logbook.Form).OrderBy(d => d), Dates(logbook.Form));
        // The moved leg is now the first trip row, zero-based row 2, which is A3.
        Assert.Equal(new CellAddress(2, 0), logbook.Form.Book.ActiveSheet!.ActiveCell);
    });

    [Fact]
    public void The_trips_list_shows_the_month_and_a_double_click_selects_its_leg_on_the_sheet() => Ui.Run(() =>
    {
        using var logbook = OpenMarch();
        var trips = List(logbook.Form, "Trips");
        // Two visits give four legs.
        Assert.Equal(4, trips.RowCount);
        // Row 3 is the fourth leg, on sheet row 6.
        Ui.DoubleClick(trips, 3);

        var sheet = logbook.Form.Book!.ActiveSheet!;
        Assert.Equal("A6:J6", sheet.Selection.ToString());
        // Column 5 is F, where the leg's To place is written.
        Assert.Equal(logbook.Form.MonthShown!.Trips[3].To, sheet.GetText(new CellAddress(5, 5)));
    });

    [Fact]
    public void A_selection_of_kilometres_is_totalled_on_the_status_bar() => Ui.Run(() =>
    {
        using var logbook = OpenMarch();
        var view = logbook.Form.SheetView;
        // Three Right keys reach column D, then three Shift+Down keys extend the selection over
        // the four legs' km.
        foreach (var key in new[] { Keys.Right, Keys.Right, Keys.Right, Keys.Down | Keys.Shift, Keys.Down | Keys.Shift, Keys.Down | Keys.Shift })
            Key(view, key);

        Assert.Equal("D3:D6", logbook.Form.Book!.ActiveSheet!.Selection.ToString());
        // Acme's 40 + 40 and Bolt's 25 + 25 make 130 km over 4 cells, an average of 32.5.
        Assert.Contains(logbook.Form.StatusPanels, p => p.Text == $"Sum {130m:n1}   Count 4   Average {32.5m:n1}");
        Key(view, Keys.Up);
        // Moving up leaves one cell selected, and the sum panel goes away.
        Assert.DoesNotContain(logbook.Form.StatusPanels, p => p.Text.StartsWith("Sum", StringComparison.Ordinal));
    });

    [Fact]
    public void The_calendar_marks_excluded_days_rings_trip_days_and_sets_a_picked_day() => Ui.Run(() =>
    {
        using var logbook = OpenMarch();
        var calendar = logbook.Form.Calendar;
        var trips = logbook.Form.MonthShown!.Trips;
        DateTime acme = trips.First(t => t.To == "Acme").Date!.Value, bolt = trips.First(t => t.To == "Bolt").Date!.Value;
        Assert.Contains(HumanRightsDay, calendar.BoldedDates);
        Assert.True(calendar.IsCircled(acme, out var summary));
        // The circled day's summary counts its legs and traces the route.
        Assert.Equal("2 legs, Home Office → Acme → Home Office", summary);
        Assert.False(calendar.IsCircled(HumanRightsDay, out _));

        Pick(logbook.Form, bolt);
        // Picking Bolt's day selects its pair of rows: A5:J6 when it comes after Acme, otherwise
        // A3:J4.
        Assert.Equal(acme < bolt ? "A5:J6" : "A3:J4", logbook.Form.Book!.ActiveSheet!.Selection.ToString());
        // Queues "Use it" for the question asked when an excluded day is picked.
        Ui.Press("Use it");
        Pick(logbook.Form, HumanRightsDay);

        // Exactly one trip date moves onto the excluded day, the dates stay in order and that day
        // is now circled.
        Assert.Equal(1, Dates(logbook.Form).Count(d => d == HumanRightsDay));
        Assert.Equal(Dates(logbook.Form).OrderBy(d => d), Dates(logbook.Form));
        Assert.True(calendar.IsCircled(HumanRightsDay, out _));
    });

    [Fact]
    public void The_calendar_leaves_the_date_when_the_excluded_day_is_declined_or_the_day_is_in_another_month() => Ui.Run(() =>
    {
        using var logbook = OpenMarch();
        var before = Dates(logbook.Form);
        // "No" declines the excluded day, and a day in April is refused with a message, so neither
        // pick moves a date.
        Ui.Press("No");
        Pick(logbook.Form, HumanRightsDay);
        var said = Told();
        Pick(logbook.Form, new DateTime(2025, 4, 2));

        Assert.Equal("2 April 2025 is not in March 2025.", said());
        Assert.Equal(before, Dates(logbook.Form));
    });

    [Fact]
    public void A_value_typed_into_a_cell_marks_the_book_changed_and_is_read_back() => Ui.Run(() =>
    {
        using var logbook = OpenMarch(visits: 1);
        Ui.ChooseFile(logbook.PathOf("Logbook.xlsx"));
        logbook.Form.SaveButton.PerformClick();
        Assert.False(logbook.Form.Book!.IsDirty);

        var view = logbook.Form.SheetView;
        foreach (var key in new[] { Keys.Right, Keys.Right, Keys.Right }) Key(view, key);
        // The key press of 5 opens the cell editor, and appending another 5 makes 55 before Sort
        // by Date commits it.
        Call(view, "OnKeyPress", new KeyPressEventArgs('5'));
        Ui.Find<TextBox>(view, t => t.Visible)!.AppendText("5");
        Ui.Button(logbook.Form, "Sort by Date").PerformClick();

        Assert.True(logbook.Form.Book.IsDirty);
        // CellAddress(2, 3) is D3, the first leg's business km.
        Assert.Equal(55.0, logbook.Form.Book.ActiveSheet!.GetValue(new CellAddress(2, 3)));
        Assert.Equal(55m, logbook.Form.MonthShown!.Trips[0].BusinessKm);
        // The second leg now closes at 10000 + 55 + 40 = 10095.
        Assert.Equal(10095m, logbook.Form.MonthShown.Trips[1].ClosingKM);
    });

    [Fact]
    public void A_month_sheet_keeps_its_name_but_another_sheet_is_renamed_on_its_tab() => Ui.Run(() =>
    {
        using var logbook = Open();
        // With no month open, the active sheet is renamed on its tab to Notes; opening March then
        // adds its own sheet after it.
        Ui.Button(logbook.Form, "Rename Sheet").PerformClick();
        Ui.Find<TextBox>(logbook.Form.SheetView, t => t.Visible)!.Text = "Notes";
        Ui.DoubleClick(logbook.Form.OdometerGrid, 0);
        Assert.Equal(["Notes", "March 2025"], logbook.Form.Book!.Sheets.Select(s => s.Name));

        var said = Told("Rename Sheet");
        Ui.Button(logbook.Form, "Rename Sheet").PerformClick();
        Assert.Contains("\"March 2025\" is a month sheet", said());
        // Renaming a month sheet is refused, and its tab editor never opens.
        Assert.Null(Ui.Find<TextBox>(logbook.Form.SheetView, t => t.Visible));
    });
}
