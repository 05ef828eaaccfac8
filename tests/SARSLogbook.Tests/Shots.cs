using System.Diagnostics;
using SARSLogbook.BusinessObjects;
using SARSLogbook.Forms;
using Stratumworx.UI;
namespace SARSLogbook.Tests;
public class Shots
{
    static void Shot(string name) { Ui.Pump(() => false, 700); Process.Start("import", $"-window root /tmp/grid/{name}.png")!.WaitForExit(); }
    [Fact]
    public void S() => Ui.Run(() =>
    {
        using var logbook = new Logbook(fill: store =>
        {
            store.Save(Enumerable.Range(0, 8).Select(i => new Odometer { Month = new DateTime(2025, 3, 1).AddMonths(i), OpeningKM = 45210 + i * 2100, ClosingKM = 45210 + (i + 1) * 2100 }).ToList());
            store.Save(new[] { new Client { Origin = "Home Office", Name = "Acme Stores, Sandton", Distance = 23.4m, ReturnTo = "Home Office", ReturnDistance = 23.4m, Use = true }, new Client { Origin = "Home Office", Name = "Beta Clinic, Rosebank", Distance = 11.25m, ReturnTo = "Acme Stores, Sandton", ReturnDistance = 9.8m, Use = false } });
            store.Save(new[] { new ExcludedDate { ExDate = new DateTime(2025, 12, 25), Reason = "Christmas Day" }, new ExcludedDate { ExDate = new DateTime(2025, 7, 14), Reason = "Leave" } });
        });
        var f = logbook.Form;
        f.Location = new Point(0, 0); f.Size = new Size(1600, 1000);
        Shot("odometer");
        f.Ribbon.Pages.SelectMany(p => p.Groups).SelectMany(g => g.Items).OfType<StratumRibbonButton>().First(b => b.Text.StartsWith("Add Client")).PerformClick();
        Shot("clients");
        f.ClientsGrid.CloseEditor(true);
        f.Navigation.SelectedItem = f.Navigation.AllItems.First(i => i.Tag is Control c && c.Name == "_gridExcluded");
        Shot("excluded");
        using var review = new OdometerReviewDialog([new() { Month = new DateTime(2025, 3, 1), Km = 45210, Source = "old.xlsx › 2024" }, new() { Month = new DateTime(2025, 4, 1), Km = 47310.5m, Source = "old.xlsx › 2024" }, new() { Month = new DateTime(2025, 4, 1), Km = 47400, Source = "trip book.xlsx › Sheet1" }]);
        review.StartPosition = FormStartPosition.Manual; review.Location = new Point(300, 200);
        review.Show();
        var view = Ui.Find<DataGridView>(review, _ => true)!;
        Shot("review");
    });
}
