/*
 * Checks that the main window starts with the stored lists shown and their file named in the
 * status bar. It also checks that an unreadable lists file is refused by CheckConnection, with no
 * window involved.
 */
using SARSLogbook.BusinessObjects;
using SARSLogbook.Data;

namespace SARSLogbook.Tests;

public class StartTests
{
    [Fact]
    public void The_main_window_opens_on_the_lists_and_names_their_file() => Ui.Run(() =>
    {
        using var logbook = new Logbook(fill: store => store.Save(new Odometer { Month = new DateTime(2025, 3, 1), OpeningKM = 1000, ClosingKM = 2000 }));

        Assert.True(logbook.Form.Loaded);
        Assert.Equal(1, logbook.Form.OdometerGrid.RowCount);
        Assert.Contains(logbook.Form.StatusPanels, p => p.Text == logbook.Store.FilePath);
    });

    [Fact]
    public void A_broken_lists_file_is_refused_at_the_start()
    {
        var folder = Path.Combine(Path.GetTempPath(), "sarslogbook-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(folder);
        // Text that is not JSON, written under the file name LogbookFile looks for.
        File.WriteAllText(Path.Combine(folder, LogbookFile.FileName), "{ not json");

        var refused = Assert.Throws<InvalidDataException>(() => new LogbookFile(folder).CheckConnection());
        Assert.Contains("could not be read", refused.Message);
        Directory.Delete(folder, true);
    }
}
