/*
 * Exercises the main form's three lists, odometer months, clients and excluded dates, through
 * typing, clicks, the clipboard, imports and drops, and checks every change against what the
 * LogbookFile store loads back. Each test starts a Logbook fixture, sometimes filled by TwoMonths
 * or an inline save, and reaches a grid's inner DataGridView through View. Replies to dialogs are
 * queued with Ui.Answer or Ui.Press before the click that raises them, so that order matters. Drag
 * and Middle send raw mouse messages where a real press and release are needed, and Layout reads
 * back the column width and order kept in the settings.
 */
using System.Globalization;
using System.Reflection;
using ClosedXML.Excel;
using SARSLogbook.BusinessObjects;
using SARSLogbook.Data;
using SARSLogbook.Forms;
using Stratumworx.UI;
using Stratumworx.UI.Grid;

namespace SARSLogbook.Tests;

public class ListsTests
{
    /// <summary>
    /// Three month starts in the 2025 tax year; the import test's second April reading is April
    /// plus 14 days.
    /// </summary>
    private static readonly DateTime March = new(2025, 3, 1), April = new(2025, 4, 1), May = new(2025, 5, 1);

    /// <summary>
    /// April opens at March's closing of 2000, so the months chain and a third added month can open
    /// at April's closing.
    /// </summary>
    private static void TwoMonths(LogbookFile store) => store.Save(new[]
    {
        new Odometer { Month = March, OpeningKM = 1000, ClosingKM = 2000 },
        new Odometer { Month = April, OpeningKM = 2000, ClosingKM = 3000 },
    });

    [Fact]
    public void Add_Month_opens_its_closing_and_a_typed_closing_is_saved_at_once_with_the_next_opening_following() => Ui.Run(() =>
    {
        using var logbook = new Logbook(fill: TwoMonths);
        var grid = logbook.Form.OdometerGrid;

        Ui.Button(logbook.Form, "Add Month").PerformClick();
        // Add Month leaves the new row's ClosingKM cell current, ready for typing.
        Assert.Equal("ClosingKM", View(grid).CurrentCell.OwningColumn.DataPropertyName);
        // Typed with a group separator, the reading is stored as 3450.
        Ui.Type(grid, "3,450");
        // April's closing is reopened and lowered to 2900; the new month's opening follows it,
        // leaving 3450 - 2900 = 550 as its total.
        grid.ShowEditor(1, grid.Columns["ClosingKM"]!);
        Ui.Type(grid, "2900");

        Assert.Equal(new[] { (1000m, 2000m), (2000m, 2900m), (2900m, 3450m) },
            logbook.Store.Load<Odometer>().OrderBy(o => o.Month).Select(o => (o.OpeningKM, o.ClosingKM)));
        // The opening and the computed TotalKM are both shown with group separators and no
        // decimals.
        Assert.Equal(("2,900", "550"), (View(grid).Rows[2].Cells["OpeningKM"].FormattedValue, View(grid).Rows[2].Cells["TotalKM"].FormattedValue));
    });

    [Fact]
    public void A_cell_opens_only_where_its_column_allows_and_takes_only_what_it_can_read() => Ui.Run(() =>
    {
        using var logbook = new Logbook(fill: TwoMonths);
        var grid = logbook.Form.OdometerGrid;

        // TotalKM is computed, so no editor opens on it; the review dialog's Source column is
        // checked the same way.
        grid.ShowEditor(0, grid.Columns["TotalKM"]!);
        Assert.False(grid.IsEditing);
        // A one-row review dialog is built only to try its Source column, then disposed.
        var review = new OdometerReviewDialog([new() { Month = March, Km = 1000, Source = "a.xlsx" }]);
        var sourceGrid = Ui.Find<StratumGrid>(review, _ => true)!;
        sourceGrid.ShowEditor(0, sourceGrid.Columns["Source"]!);
        Assert.False(sourceGrid.IsEditing);
        review.Dispose();

        grid.ShowEditor(0, grid.Columns["ClosingKM"]!);
        // Text that can't be read as a number keeps the editor open and the stored closing at 2000
        // until the edit is dropped.
        Ui.Type(grid, "two thousand");
        Assert.True(grid.IsEditing);
        Assert.Equal(2000m, logbook.Store.Load<Odometer>().First(o => o.Month == March).ClosingKM);
        grid.CloseEditor(false);
        Assert.False(grid.IsEditing);
    });

    [Fact]
    public void Delete_Months_asks_then_deletes_the_selected_months_on_Enter() => Ui.Run(() =>
    {
        using var logbook = new Logbook(fill: TwoMonths);
        // With both rows selected the button reads "Delete Months (2)" and the confirmation is
        // captioned "Delete 2".
        View(logbook.Form.OdometerGrid).SelectAll();

        // The box is answered with Enter, so the deletion relies on the confirming button being
        // the default.
        Ui.Answer<Form>(box => Ui.Key(box, "{ENTER}"), f => f.Text == "Delete 2");
        Ui.Button(logbook.Form, "Delete Months (2)").PerformClick();

        Assert.Empty(logbook.Store.Load<Odometer>());
        Assert.Equal(0, logbook.Form.OdometerGrid.RowCount);
    });

    [Fact]
    public void Ctrl_V_pastes_copied_dates_and_readings_into_the_months() => Ui.Run(() =>
    {
        using var logbook = new Logbook(fill: TwoMonths);
        // Tab-separated rows under a header: the 28 April reading becomes April's closing, and the
        // 31 May reading makes a new May month opening at 3500.
        Clipboard.SetText("Month\tReading\r\n2025-04-28\t3,500\r\n2025-05-31\t4100\r\n");

        View(logbook.Form.OdometerGrid).Focus();
        Ui.Key(logbook.Form, "^v");
        // Waits for the pasted May row, which arrives through the message loop.
        Ui.Pump(() => logbook.Form.OdometerGrid.RowCount == 3);

        Assert.Equal(new[] { (1000m, 2000m), (2000m, 3500m), (3500m, 4100m) },
            logbook.Store.Load<Odometer>().OrderBy(o => o.Month).Select(o => (o.OpeningKM, o.ClosingKM)));
        Assert.Equal(3, logbook.Form.OdometerGrid.RowCount);
    });

    [Fact]
    public void Import_Readings_reviews_them_refuses_two_ticked_in_a_month_and_saves_the_ticked() => Ui.Run(() =>
    {
        using var logbook = new Logbook();
        var file = logbook.PathOf("readings.xlsx");
        using (var book = new XLWorkbook())
        {
            var sheet = book.AddWorksheet("Readings");
            sheet.Cell(1, 1).Value = "Date";
            sheet.Cell(1, 2).Value = "Km";
            // Two readings fall in April, so the review must refuse to save until one of them is
            // unticked.
            var rows = new (DateTime, double)[] { (March, 10000), (April, 11200), (April.AddDays(14), 11300), (May, 12500) };
            for (var i = 0; i < rows.Length; i++) { sheet.Cell(i + 2, 1).Value = rows[i].Item1; sheet.Cell(i + 2, 2).Value = rows[i].Item2; }
            book.SaveAs(file);
        }
        var refused = false;
        // Runs when the review shows: it queues the refusal's answer, then clicks Save with all
        // four readings ticked.
        Ui.Answer<OdometerReviewDialog>(review =>
        {
            var save = Ui.Find<Button>(review, b => b.Text.StartsWith("Save"))!;
            // The refusal is a modal box captioned "SARS Logbook"; accepting it records that the
            // save was refused.
            Ui.Answer<Form>(box => { refused = true; box.AcceptButton.PerformClick(); }, f => f.Modal && f.Text == "SARS Logbook");
            save.PerformClick();

            // Once the dialog's own loop has run, it is still open: April's second reading is unticked, so each month has one.
            Ui.Answer<OdometerReviewDialog>(_ =>
            {
                var view = Ui.Find<DataGridView>(review, _ => true)!;
                // Row 2, column 0 is the tick of April's second reading; a press and release on it
                // unticks it.
                var tick = Middle(view.GetCellDisplayRectangle(0, 2, false));
                Drag(view, tick, tick);
                // The Save button names the ticked count, so its text confirms the untick landed
                // before saving.
                if (save.Text == "Save 3 of 4 readings") save.PerformClick();
            });
        });

        Ui.ChooseFile(file);
        Ui.Button(logbook.Form, "Import Readings").PerformClick();
        Ui.Pump(() => logbook.Form.OdometerGrid.RowCount == 3);

        Assert.True(refused);
        // Each reading closes the month before and opens its own: March 10000-11200, April
        // 11200-12500, and May, the last, opens and closes at 12500.
        Assert.Equal(new[] { (10000m, 11200m), (11200m, 12500m), (12500m, 12500m) },
            logbook.Store.Load<Odometer>().OrderBy(o => o.Month).Select(o => (o.OpeningKM, o.ClosingKM)));
    });

    [Fact]
    public void A_dropped_CSV_is_mapped_then_reviewed_then_saved() => Ui.Run(() =>
    {
        using var logbook = new Logbook();
        var file = logbook.PathOf("odometer.csv");
        // A point decimal is read as one where the point groups thousands.
        File.WriteAllText(file, "Date;Odometer\n2025-03-02;10 000 km\n2025-04-03;11 200.5 km\n");
        var culture = Thread.CurrentThread.CurrentCulture;
        // German culture groups thousands with a point and uses a comma decimal, the case the
        // comment above covers.
        Thread.CurrentThread.CurrentCulture = new CultureInfo("de-DE");
        // Collects the mapping grid's row count, its chosen columns and the reviewed row count,
        // compared in one assertion below.
        var seen = (Rows: 0, Chosen: (-1, -1), Reviewed: 0);
        logbook.Form.MappingForTest = mapping =>
        {
            // Three mapping rows is the header plus two readings; Chosen is expected to be (0, 1),
            // the file's two columns.
            seen = (Ui.Find<StratumGrid>(mapping, _ => true)!.RowCount, mapping.Chosen, 0);
            return DialogResult.OK;
        };
        logbook.Form.ReviewForTest = review => { seen.Reviewed = review.Rows.Count; return DialogResult.OK; };

        var drop = new DataObject(DataFormats.FileDrop, new[] { file });
        // OnDragDrop is protected, so the drop is raised by reflection with a FileDrop data object
        // holding the file.
        typeof(Control).GetMethod("OnDragDrop", BindingFlags.NonPublic | BindingFlags.Instance)!
            .Invoke(logbook.Form, [new DragEventArgs(drop, 0, 0, 0, DragDropEffects.Copy, DragDropEffects.Copy)]);
        Ui.Pump(() => logbook.Form.OdometerGrid.RowCount == 2);
        Thread.CurrentThread.CurrentCulture = culture;

        Assert.Equal((3, (0, 1), 2), seen);
        // The second month has only its own reading, so it opens and closes at 11200.5.
        Assert.Equal(new[] { (10000m, 11200.5m), (11200.5m, 11200.5m) },
            logbook.Store.Load<Odometer>().OrderBy(o => o.Month).Select(o => (o.OpeningKM, o.ClosingKM)));
    });

    [Fact]
    public void Add_Client_opens_its_name_and_edits_are_saved_at_once_to_the_column_decimals() => Ui.Run(() =>
    {
        using var logbook = new Logbook();
        var grid = logbook.Form.ClientsGrid;

        Ui.Button(logbook.Form, "Add Client").PerformClick();
        Assert.Equal("Name", View(grid).CurrentCell.OwningColumn.DataPropertyName);
        Ui.Type(grid, "Acme");
        grid.ShowEditor(0, grid.Columns["Distance"]!);
        // 12.345 is written in the current culture and stored rounded to the Distance column's two
        // decimals, 12.35.
        Ui.Type(grid, 12.345m.ToString(CultureInfo.CurrentCulture));

        var client = Assert.Single(logbook.Store.Load<Client>());
        Assert.Equal(("Acme", 12.35m), (client.Name, client.Distance));
        // TotalTripDistance shows 12.35, the same as Distance, since no return distance was
        // entered.
        Assert.Equal(12.35m.ToString("n2"), View(grid).Rows[0].Cells["TotalTripDistance"].FormattedValue);
    });

    [Fact]
    public void Delete_Clients_asks_then_deletes_the_selected_clients() => Ui.Run(() =>
    {
        using var logbook = new Logbook(fill: store => store.Save(new[] { new Client { Name = "Acme" }, new Client { Name = "Beta" }, new Client { Name = "Core" } }));
        var view = View(logbook.Form.ClientsGrid);
        // Rows 0 and 2, Acme and Core, are selected, so Beta is left.
        view.Rows[0].Selected = true;
        view.Rows[2].Selected = true;

        Ui.Press("Delete 2");
        Ui.Button(logbook.Form, "Delete Clients (2)").PerformClick();

        Assert.Equal("Beta", Assert.Single(logbook.Store.Load<Client>()).Name);
    });

    [Fact]
    public void Import_from_Logbooks_adds_the_clients_not_yet_listed() => Ui.Run(() =>
    {
        // Acme is already listed, so only Beta is new in the old logbook.
        using var logbook = new Logbook(fill: store => store.Save(new Client { Origin = "Home", Name = "Acme", ReturnTo = "Home", Distance = 12 }));
        var file = logbook.PathOf("2024 logbook.xlsx");
        using (var book = new XLWorkbook())
        {
            var sheet = book.AddWorksheet("March 2024");
            // Legs start at row 3 with km in column D, from in E, to in F and a note in G; Beta's
            // return leg is noted Private.
            var legs = new (double Km, string From, string To, string Note)[] { (12, "Home", "Acme", ""), (12, "Acme", "Home", ""), (30, "Home", "Beta", ""), (28, "Beta", "Home", "Private") };
            for (var i = 0; i < legs.Length; i++)
            {
                sheet.Cell(i + 3, 4).Value = legs[i].Km;
                sheet.Cell(i + 3, 5).Value = legs[i].From;
                sheet.Cell(i + 3, 6).Value = legs[i].To;
                sheet.Cell(i + 3, 7).Value = legs[i].Note;
            }
            book.SaveAs(file);
        }

        Ui.ChooseFile(file);
        Ui.Press("Add 1");
        Ui.Button(logbook.Form, "Import from Logbooks").PerformClick();

        var beta = logbook.Store.Load<Client>().Single(c => c.Name == "Beta");
        // Beta's Distance is its 30 km outward leg and its ReturnDistance stays 0, its return
        // being noted Private.
        Assert.Equal((30m, 0m, true), (beta.Distance, beta.ReturnDistance, beta.Use));
        Assert.Equal(2, logbook.Form.ClientsGrid.RowCount);
    });

    [Fact]
    public void Add_Date_typed_across_its_cells_with_Tab_keeps_each_value_and_rows_highlighted_after_an_edit_stay_so() => Ui.Run(() =>
    {
        using var logbook = new Logbook(fill: store => store.Save(new ExcludedDate { ExDate = March, Reason = "Leave" }));
        // The excluded dates grid has no form property, so it is found by its control name.
        var grid = Ui.Find<StratumGrid>(logbook.Form, g => g.Name == "_gridExcluded")!;
        // Mono turns all the keys sent at once into their characters only after the last, so they go in a few at a time.
        void Keys(params string[] parts)
        {
            // After each part the message loop is pumped with a condition that never holds, so it
            // runs to its 300 limit before the next part goes in.
            foreach (var keys in parts) { Ui.Key(logbook.Form, keys); Ui.Pump(() => false, 300); }
        }
        // Stored dates newest first, so the added 24 December comes before March.
        ExcludedDate[] Stored() => logbook.Store.Load<ExcludedDate>().OrderByDescending(d => d.ExDate).ToArray();

        // The window is active first, as a user's is, so that the cell Add Date opens keeps its keys.
        Keys("");
        Ui.Button(logbook.Form, "Add Date").PerformClick();
        Assert.Equal("ExDate", View(grid).CurrentCell.OwningColumn.DataPropertyName);
        // Enter keeps the reason, and Ctrl+A highlights both rows before the lists have caught up.
        Keys("2025-12-24", "{TAB}", "Leave - family", "{ENTER}^a");
        Assert.Equal(new[] { (new DateTime(2025, 12, 24), "Leave - family"), (March, "Leave") }, Stored().Select(d => (d.ExDate, d.Reason!)));
        // Both rows stay selected after the Enter that saved the reason.
        Assert.Equal(new[] { 0, 1 }, grid.GetSelectedRows());

        // A reason opened and left as it was is not saved again.
        grid.ShowEditor(1, grid.Columns["Reason"]!);
        Keys("{ENTER}");
        // Row 1 is March's date; its expected LockField is as saved, so the unchanged reason wrote
        // nothing.
        Assert.Equal(new[] { 3, 1 }, Stored().Select(d => d.LockField ?? 0));
    });

    [Fact]
    public void Delete_Dates_asks_then_deletes_the_selected_dates() => Ui.Run(() =>
    {
        using var logbook = new Logbook(fill: store => store.Save(new[] { new ExcludedDate { ExDate = March, Reason = "Leave" }, new ExcludedDate { ExDate = April, Reason = "Leave" } }));
        // With both rows selected the button reads "Delete Dates (2)".
        View(Ui.Find<StratumGrid>(logbook.Form, g => g.Name == "_gridExcluded")!).SelectAll();

        Ui.Press("Delete 2");
        Ui.Button(logbook.Form, "Delete Dates (2)").PerformClick();

        Assert.Empty(logbook.Store.Load<ExcludedDate>());
    });

    [Fact]
    public void Columns_the_user_widens_and_moves_come_back_at_the_next_start_and_Reset_Layout_puts_the_designed_ones_back() => Ui.Run(() =>
    {
        using var logbook = new Logbook(fill: store => store.Save(new Client { Name = "Acme" }));
        Ui.Button(logbook.Form, "Add Client").PerformClick();
        // Adding a client and closing its editor must leave GridLayouts empty; only a user's
        // widening or moving is kept.
        logbook.Form.ClientsGrid.CloseEditor(true);
        Assert.Empty(logbook.Settings.GridLayouts);

        var view = View(logbook.Form.ClientsGrid);
        view.Columns["Name"].Width = 260;
        // Drags the first column's header, Origin in the designed layout, onto the third's, giving
        // Name, Distance, Origin.
        Drag(view, Middle(view.GetCellDisplayRectangle(0, -1, false)), Middle(view.GetCellDisplayRectangle(2, -1, false)));
        // Closing the form writes the layout to the settings file the next form reads.
        logbook.Form.Close();

        // The next start is a new form over settings read back from that file.
        using var again = new MainForm(logbook.Store, AppSettings.LoadFrom(logbook.Settings.FilePath)) { WindowState = FormWindowState.Normal };
        again.Show();
        Ui.Pump(() => again.Loaded);
        Assert.Equal((260, "Name,Distance,Origin"), Layout(again));

        Ui.Press("Reset");
        Ui.Button(again, "Reset Layout").PerformClick();
        // The designed Name width is 100 and the designed order begins Origin, Name, Distance; the
        // stored layouts are emptied too.
        Assert.Equal((100, "Origin,Name,Distance"), Layout(again));
        Assert.Empty(AppSettings.LoadFrom(logbook.Settings.FilePath).GridLayouts);
    });

    /// <summary>
    /// The Name column's width and the first three column names in display order, the two things
    /// the layout test changes.
    /// </summary>
    private static (int, string) Layout(MainForm form)
    {
        var columns = View(form.ClientsGrid).Columns.Cast<DataGridViewColumn>();
        return (columns.Single(c => c.Name == "Name").Width, string.Join(",", columns.OrderBy(c => c.DisplayIndex).Take(3).Select(c => c.Name)));
    }

    /// <summary>
    /// The StratumGrid's inner DataGridView, taken as the first one found under it.
    /// </summary>
    private static DataGridView View(StratumGrid grid) => Ui.Find<DataGridView>(grid, _ => true)!;

    /// <summary>
    /// Integer halves, so a rectangle 25 pixels wide gives an offset of 12.
    /// </summary>
    private static Point Middle(Rectangle r) => new(r.Left + r.Width / 2, r.Top + r.Height / 2);

    /// <summary>A left press at one point and its release at another, through the control's own messages.</summary>
    private static void Drag(Control control, Point from, Point to)
    {
        // 0x201 and 0x202 are the Windows left-button down and up messages; the press carries 1 in
        // wParam for the button held, the release 0.
        foreach (var (message, at) in new[] { (0x201, from), (0x202, to) })
        {
            // lParam packs y in the high 16 bits and x in the low, so the point (10, 20) becomes
            // 20 << 16 | 10 = 1310730.
            var m = Message.Create(control.Handle, message, (IntPtr)(message == 0x201 ? 1 : 0), (IntPtr)(at.Y << 16 | at.X));
            // Handed straight to WindowTarget, so the control handles each message at once with no
            // real mouse involved.
            control.WindowTarget.OnMessage(ref m);
        }
    }
}
