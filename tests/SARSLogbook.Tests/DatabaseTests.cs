/*
 * Tests the logbook's storage: one test drives the main window on a fresh database and checks the
 * rows its buttons and grids store, and the other calls LogbookDb directly to check the optimistic
 * lock on saves and deletes. Each test makes its own temporary folder with NewFolder and gets a
 * connection string from Database, which runs Schema.sql only when asked. The folder is deleted as
 * the test's last step. The window test runs inside Ui.Run and waits with Ui.Pump until the form
 * reports Loaded before it clicks anything.
 */
using System.Data;
using System.Runtime.CompilerServices;
using Microsoft.Data.SqlClient;
using SARSLogbook.BusinessObjects;
using SARSLogbook.Data;
using SARSLogbook.Forms;
using Stratumworx.UI;

namespace SARSLogbook.Tests;

public class DatabaseTests
{
    [Fact]
    public void The_lists_are_kept_in_the_database_and_a_row_changed_elsewhere_is_refused() => Ui.Run(() =>
    {
        var folder = NewFolder();
        // A database made without the schema must fail the connection check, and the error must
        // name the missing table.
        var empty = Assert.ThrowsAny<Exception>(() => new LogbookDb(Database(folder, "Empty", schema: false)).CheckConnection());
        Assert.Contains("no such table", empty.Message);

        var db = new LogbookDb(Database(folder, "Logbook", schema: true));
        db.CheckConnection();
        var settings = AppSettings.LoadFrom(Path.Combine(folder, "settings.json"));
        settings.SafetyFolder = Path.Combine(folder, "safety");
        using var form = new MainForm(db, settings) { WindowState = FormWindowState.Normal };
        form.Show();
        Assert.True(Ui.Pump(() => form.Loaded));
        // Every message the window shows is read and closed, so an unlooked-for error fails the test below.
        var shown = new List<string>();
        // The timer ticks every 50 ms while the test pumps messages, so any box that a click opens
        // is read and closed before the next step checks shown.
        using var boxes = new System.Windows.Forms.Timer { Interval = 50, Enabled = true };
        boxes.Tick += (_, _) =>
        {
            foreach (var box in Application.OpenForms.OfType<StratumForm>().Where(f => f.Visible && f.Text == "SARS Logbook").ToList())
            {
                shown.Add(Ui.Find<Label>(box, _ => true)!.Text);
                box.Close();
            }
        };

        Ui.Button(form, "Add Month").PerformClick();
        Ui.Type(form.OdometerGrid, "1500");
        Ui.Button(form, "Add Client").PerformClick();
        Ui.Type(form.ClientsGrid, "Acme");
        Ui.Button(form, "Add Date").PerformClick();
        Assert.Empty(shown);

        var month = Assert.Single(db.Load<Odometer>());
        // The added month starts on the first of the current month, opens at 0 and closes at the
        // 1500 typed into the grid.
        Assert.Equal((new DateTime(DateTime.Today.Year, DateTime.Today.Month, 1), 0m, 1500m), (month.Month, month.OpeningKM, month.ClosingKM));
        var client = Assert.Single(db.Load<Client>());
        Assert.Equal(("Acme", true), (client.Name, client.Use));
        var date = Assert.Single(db.Load<ExcludedDate>());
        Assert.Equal((DateTime.Today, "Leave"), (date.ExDate, date.Reason));

        // Another user moves the client on; the name typed here afterwards is refused.
        client.Distance = 12.35m;
        db.Save(client);
        // The grid still holds the client as it was loaded before the direct save.
        form.ClientsGrid.ShowEditor(0, form.ClientsGrid.Columns[nameof(Client.Name)]!);
        Ui.Type(form.ClientsGrid, "Acme Ltd");
        Assert.Equal("This client was changed or deleted somewhere else since it was loaded. Reload and try again.", Assert.Single(shown));
        client = Assert.Single(db.Load<Client>());
        Assert.Equal(("Acme", 12.35m), (client.Name, client.Distance));
        // After the refusal, the grid's row shows the distance from the other save.
        Assert.Equal(12.35m, Assert.IsType<Client>(form.ClientsGrid.GetRow(0)).Distance);

        Ui.Press("Delete 1");
        Ui.Button(form, "Delete Dates").PerformClick();
        Assert.Empty(db.Load<ExcludedDate>());
        Assert.Single(db.Load<Odometer>());
        Directory.Delete(folder, true);
    });

    [Fact]
    public void A_batch_with_a_stale_row_stores_none_of_it_and_a_row_without_a_lock_takes_one()
    {
        var folder = NewFolder();
        var connectionString = Database(folder, "Logbook", schema: true);
        var db = new LogbookDb(connectionString);
        db.Save(new[] { new Odometer { Month = new DateTime(2025, 3, 1), ClosingKM = 200 }, new Odometer { Month = new DateTime(2025, 4, 1), ClosingKM = 300 } });
        // Rows written by another program may have no lock yet.
        using (var c = new SqlConnection(connectionString))
        {
            c.Open();
            using var cmd = new SqlCommand("UPDATE dbo.[Odometer] SET [OptimisticLockField] = NULL", c);
            cmd.ExecuteNonQuery();
        }
        var rows = db.Load<Odometer>().OrderBy(o => o.Month).ToList();
        // April is loaded separately from rows, so saving it leaves rows[1] holding the state from
        // before that save.
        var april = db.Load<Odometer>().Single(o => o.Month.Month == 4);
        april.ClosingKM = 350;
        db.Save(april);
        // A row whose lock column was NULL gets 1 on its first save.
        Assert.Equal(1, april.LockField);

        rows[0].ClosingKM = 250;
        rows[1].ClosingKM = 400;
        // After april's save, rows[1] is stale, so the whole batch fails and rows[0]'s 250 is not
        // stored either.
        Assert.Throws<DBConcurrencyException>(() => db.Save(rows));
        Assert.Equal(new[] { 200m, 350m }, db.Load<Odometer>().OrderBy(o => o.Month).Select(o => o.ClosingKM));
        // The failed batch leaves rows[0]'s lock as it was loaded, so rows[0] can still be saved
        // on its own below.
        Assert.Null(rows[0].LockField);
        // Deleting the batch is refused because of the same stale row, and it removes neither row.
        Assert.Throws<DBConcurrencyException>(() => db.Delete(rows));
        Assert.Equal(2, db.Load<Odometer>().Count);

        db.Save(rows[0]);
        Assert.Equal(1, rows[0].LockField);
        Assert.Equal((250m, (int?)1), db.Load<Odometer>().Where(o => o.Month.Month == 3).Select(o => (o.ClosingKM, o.LockField)).Single());
        Directory.Delete(folder, true);
    }

    private static string NewFolder()
    {
        // A new GUID for each call keeps repeated or parallel runs in separate folders.
        var folder = Path.Combine(Path.GetTempPath(), "sarslogbook-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(folder);
        return folder;
    }

    /// <summary>A connection string to a new database in the folder, made from Schema.sql when asked.</summary>
    private static string Database(string folder, string name, bool schema, [CallerFilePath] string here = "")
    {
        // An empty file named after the catalog is written into the folder before any connection
        // opens.
        File.WriteAllBytes(Path.Combine(folder, name + ".db"), []);
        var connectionString = $"Data Source={folder};Initial Catalog={name}";
        if (schema)
        {
            using var c = new SqlConnection(connectionString);
            c.Open();
            // CallerFilePath gives this source file's path as compiled, so Schema.sql is found two
            // folders up under src/Data, and the whole script runs as one command.
            using var cmd = new SqlCommand(File.ReadAllText(Path.Combine(Path.GetDirectoryName(here)!, "..", "..", "src", "Data", "Schema.sql")), c);
            cmd.ExecuteNonQuery();
        }
        return connectionString;
    }
}
