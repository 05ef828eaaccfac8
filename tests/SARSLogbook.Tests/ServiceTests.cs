/*
 * Runs the program against a local map and holiday service, started as a separate dotnet process
 * on a loopback port. It checks Quick Trip, Add Public Holidays and MapService against that
 * service. The ports are chosen once per class and handed to the program through environment
 * variables before any test runs. A Service lives only as long as its using block, so part of the
 * Quick Trip test runs with the map stopped. Modal dialogs are worked from inside an answer
 * handler, and a failure there closes the dialog and is thrown again on the test's own stack.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Runtime.ExceptionServices;
using SARSLogbook.BusinessObjects;
using SARSLogbook.Forms;
using SARSLogbook.Logic;
using Stratumworx.UI;

namespace SARSLogbook.Tests;

public class ServiceTests
{
    /// <summary>
    /// Static field initializers run before the static constructor body, so both ports exist when
    /// the variables are set.
    /// </summary>
    private static readonly int MapsPort = FreePort(), HolidaysPort = FreePort();

    // MapService and PublicHolidays read their server once, so both are pointed before either is used.
    static ServiceTests()
    {
        Environment.SetEnvironmentVariable("SARSLOGBOOK_MAPS", $"http://127.0.0.1:{MapsPort}");
        Environment.SetEnvironmentVariable("SARSLOGBOOK_HOLIDAYS", $"http://127.0.0.1:{HolidaysPort}");
    }

    [Fact]
    public void Quick_Trip_adds_clients_from_picked_places_keeps_Home_and_Office_and_takes_typed_km_without_the_map() => Ui.Run(() =>
    {
        using var logbook = new Logbook();
        var quickTrip = Ui.Button(logbook.Form, "Quick Trip…");
        // The map serves only the first dialog; the second dialog below meets it stopped.
        using (new Service(MapsPort))
        {
            Dialog(quickTrip, dialog =>
            {
                var pickers = All<PlacePicker>(dialog).ToList(); // start, company, end
                var km = All<StratumSpin>(dialog).ToList();      // there, back
                Pick(pickers[0], "Vilakazi");
                All<StratumRadioGroup>(dialog).Last().SelectedIndex = 1;
                Pick(pickers[2], "Lehae");
                Pick(pickers[1], "Sandton City");
                // Both spins, for the way there and back, fill once start, company and end are all
                // known.
                Assert.True(Ui.Pump(() => km.All(k => k.Value > 0)));
                Assert.Contains(All<Label>(dialog), l => l.Text.StartsWith("By road"));
                Ui.Find<Button>(dialog, b => b.Text == "Add and start another")!.PerformClick();
                // The end changed to Elsewhere as soon as the company is picked: the distances then asked are set aside.
                var end = All<StratumRadioGroup>(dialog).Last();
                // The handler flips the end as soon as the company is picked. It is removed
                // straight afterwards, so later changes are left alone.
                EventHandler elsewhere = (_, _) => end.SelectedIndex = 2;
                pickers[1].Picked += elsewhere;
                Pick(pickers[1], "Menlyn");
                pickers[1].Picked -= elsewhere;
                // The test expects no distance to arrive within a full second, so false is the
                // wanted result here.
                Assert.False(Ui.Pump(() => km.Any(k => k.Value > 0), 1000));
                end.SelectedIndex = 1;
                // Choosing the end again asks for the distances anew.
                Assert.True(Ui.Pump(() => km.All(k => k.Value > 0)));
                Ui.Find<Button>(dialog, b => b.Text == "Add trip")!.PerformClick();
            });
        }

        var clients = logbook.Store.Load<Client>();
        // Typing Menlyn and taking the first suggestion stores the suggestion's full name. Clients
        // keep the order they were added in.
        Assert.Equal(["Sandton City", "Menlyn Park Shopping Centre"], clients.Select(c => c.Name));
        Assert.All(clients, c => Assert.Equal(("Home", "Office"), (c.Origin, c.ReturnTo)));
        // Soweto to Sandton, then on to Pretoria: the way there is the shorter leg.
        Assert.InRange(clients[0].Distance, 20m, 40m);
        Assert.InRange(clients[0].ReturnDistance, 50m, 90m);
        Assert.Equal(2, logbook.Form.ClientsGrid.RowCount);
        // The start and end picked in the first dialog are saved in settings as Home and Office,
        // under their suggestion names.
        var saved = AppSettings.LoadFrom(logbook.PathOf("settings.json"));
        Assert.Equal(("Vilakazi Street", "Lehae La SARS"), (saved.Home?.Name, saved.Office?.Name));

        // The service is stopped now.
        Dialog(quickTrip, dialog =>
        {
            var company = All<PlacePicker>(dialog).ElementAt(1);
            // The company name goes in the dialog's text box inside a TableLayoutPanel. The
            // picker's own search box gets Rosebank, which the stopped service cannot answer.
            Ui.Find<StratumTextBox>(dialog, t => t.Parent is TableLayoutPanel)!.Text = "Corner Cafe";
            Ui.Find<StratumTextBox>(company, _ => true)!.Text = "Rosebank";
            Assert.True(Ui.Pump(() => company.Problem != null));
            Assert.Contains(All<Label>(company), l => l.Text.Contains("could not be reached"));
            var km = All<StratumSpin>(dialog).ToList();
            // With the map away, the typed distances of 8.5 and 9 are stored as given.
            km[0].Value = 8.5m;
            km[1].Value = 9;
            Ui.Find<Button>(dialog, b => b.Text == "Add trip")!.PerformClick();
        });
        Assert.Contains(logbook.Store.Load<Client>(), c => c.Name == "Corner Cafe" && c.Distance == 8.5m && c.ReturnDistance == 9 && c.Origin == "Home");
    });

    [Fact]
    public void Add_Public_Holidays_excludes_each_holiday_of_the_odometer_years_and_this_one_once() => Ui.Run(() =>
    {
        using var service = new Service(HolidaysPort);
        using var logbook = new Logbook(fill: store =>
        {
            // Odometer months in December 2023 and January 2024 make 2023 and 2024 the years
            // fetched, besides the current one.
            store.Save([new Odometer { Month = new DateTime(2023, 12, 1), OpeningKM = 1000, ClosingKM = 2000 }, new Odometer { Month = new DateTime(2024, 1, 1), OpeningKM = 2000, ClosingKM = 3000 }]);
            store.Save([new ExcludedDate { ExDate = new DateTime(2024, 12, 25), Reason = "Leave" }]);
        });
        // A message box is read and closed: none is expected until the second press.
        string said = "";
        // The type must be exactly StratumForm, so forms of any derived type are not answered
        // here.
        Ui.Answer<Form>(box => { said = Ui.Find<Label>(box, _ => true)!.Text; box.Close(); }, f => f.GetType() == typeof(StratumForm));
        var holidays = Ui.Button(logbook.Form, "Add Public Holidays");
        holidays.PerformClick();
        Assert.True(Ui.Pump(() => logbook.Form.Ribbon.Enabled));
        Assert.Equal("", said);

        var dates = logbook.Store.Load<ExcludedDate>();
        // Each date appears once, so the existing 25 December was not added a second time.
        Assert.Equal(dates.Count, dates.Select(d => d.ExDate).Distinct().Count());
        // The existing entry keeps its own reason.
        Assert.Equal("Leave", dates.Single(d => d.ExDate == new DateTime(2024, 12, 25)).Reason);
        // Twelve holidays a year, and the Mondays after those on a Sunday: two in 2023, one in 2024.
        Assert.Equal(14, dates.Count(d => d.ExDate.Year == 2023));
        Assert.Equal(13, dates.Count(d => d.ExDate.Year == 2024));
        Assert.DoesNotContain(dates, d => d.ExDate.Year == 2022);
        foreach (var day in new[] { "2023-01-02", "2023-04-07", "2023-09-25", "2024-03-29", "2024-04-01", "2024-06-17" })
            Assert.Contains(dates, d => d.ExDate == DateTime.Parse(day));
        // 16 December of the current year shows that the current year is fetched as well.
        Assert.Contains(dates, d => d.ExDate == new DateTime(DateTime.Today.Year, 12, 16));

        holidays.PerformClick();
        // The second press adds nothing and says so in a message.
        Assert.True(Ui.Pump(() => logbook.Form.Ribbon.Enabled && said != ""));
        Assert.Contains("already excluded", said);
        Assert.Equal(dates.Count, logbook.Store.Load<ExcludedDate>().Count);
    });

    [Fact]
    public async Task The_map_passes_on_its_own_error_and_is_not_asked_about_short_text()
    {
        var port = FreePort();
        using var service = new Service(port);
        var maps = new MapService($"http://127.0.0.1:{port}/");
        // The service's own error reaches the caller as a MapException whose message quotes the
        // text that was asked.
        var error = await Assert.ThrowsAsync<MapException>(() => maps.PlaceAsync("nowhere", "s"));
        Assert.Contains("\"nowhere\"", error.Message);
        // Spaces aside, Sa is two letters and gives no suggestions, while San, with three, gives
        // some.
        Assert.Empty(await maps.SuggestAsync(" Sa ", "s"));
        Assert.NotEmpty(await maps.SuggestAsync("San", "s"));
    }

    /// <summary>Opens the modal dialog with the button and works it; a failure closes it and is thrown here.</summary>
    private static void Dialog(StratumRibbonButton button, Action<QuickTripDialog> work)
    {
        Exception? failed = null;
        // The answer is registered before the click, because PerformClick returns only once the
        // modal dialog closes.
        Ui.Answer<QuickTripDialog>(dialog =>
        {
            try { work(dialog); }
            catch (Exception e) { failed = e; dialog.Close(); }
        });
        button.PerformClick();
        // The failure is thrown again with the stack trace from inside the dialog.
        if (failed != null) ExceptionDispatchInfo.Capture(failed).Throw();
    }

    /// <summary>Types into the picker, waits for its suggestions, and rests on the first until it is taken.</summary>
    private static void Pick(PlacePicker picker, string text)
    {
        Ui.Find<StratumTextBox>(picker, _ => true)!.Text = text;
        var list = Ui.Find<StratumList>(picker, _ => true)!;
        Assert.True(Ui.Pump(() => list.Visible && list.Items.Count > 0));
        list.SelectedIndex = 0;
        // The pick is done once the list has hidden and the picker holds a Place.
        Assert.True(Ui.Pump(() => !list.Visible && picker.Place != null));
    }

    private static IEnumerable<T> All<T>(Control root) where T : Control
    {
        // Depth first: each child comes before its own descendants, and the root itself never
        // counts.
        foreach (Control child in root.Controls)
        {
            if (child is T hit) yield return hit;
            foreach (var deeper in All<T>(child)) yield return deeper;
        }
    }

    private static int FreePort()
    {
        // Port 0 lets the system assign a free port, which is read back and released for the
        // service to bind.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        return port;
    }

    /// <summary>The local service, as the run script starts it, until disposed.</summary>
    private sealed class Service : IDisposable
    {
        private readonly Process _process;

        public Service(int port)
        {
            var root = new DirectoryInfo(AppContext.BaseDirectory);
            while (!File.Exists(Path.Combine(root.FullName, "SARSLogbook.slnx"))) root = root.Parent!;
            // Any build configuration under bin qualifies, and the most recently written DLL is
            // taken.
            var dll = Directory.GetFiles(Path.Combine(root.FullName, "stubs", "LocalService", "bin"), "LocalService.dll", SearchOption.AllDirectories)
                .OrderBy(File.GetLastWriteTimeUtc).Last();
            _process = Process.Start(new ProcessStartInfo("dotnet", $"\"{dll}\" --port {port}") { UseShellExecute = false, RedirectStandardOutput = true })!;
            // Reading the first line blocks until the service prints it, so no request is sent
            // before it is listening.
            Assert.StartsWith("Listening", _process.StandardOutput.ReadLine());
        }

        public void Dispose()
        {
            // Only a live process is killed; WaitForExit then waits for it to end before the
            // handle is released.
            if (!_process.HasExited) _process.Kill();
            _process.WaitForExit();
            _process.Dispose();
        }
    }
}
