/*
 * Starts the logbook: loads settings, picks a store, checks it can be read, and only then opens
 * the main form with both. A configured "SARSLogbook" connection string selects the database;
 * otherwise lists are kept in the folder PortableFolder picks.
 */
using SARSLogbook.Data;
using SARSLogbook.Forms;
using Stratumworx.UI;
using System.Configuration;
using System.Windows.Forms;

namespace SARSLogbook;

internal static class Program
{
    [STAThread]
    private static void Main()
    {
        ApplicationConfiguration.Initialize();
        var settings = AppSettings.Load();
        var connectionString = ConfigurationManager.ConnectionStrings["SARSLogbook"]?.ConnectionString;

        // A blank or missing connection string falls back to files, so no database is needed.
        ILogbookStore store = !string.IsNullOrWhiteSpace(connectionString)
            ? new LogbookDb(connectionString)
            : new LogbookFile(PortableFolder(settings));

        // On failure the error is shown and Main returns, so the main form never opens.
        try
        {
            store.CheckConnection();
        }
        catch (Exception ex)
        {
            StratumMessageBox.Show(
                (store is LogbookFile ? "Could not read the logbook's lists:" : "Could not reach the logbook database:")
                + Environment.NewLine + Environment.NewLine + ex.Message,
                "SARS Logbook", MessageBoxButtons.OK, MessageBoxIcon.Error);
            return;
        }

        Application.Run(new MainForm(store, settings));
    }

    /// <summary>
    /// The folder the logbook's lists are kept in when there is no database — beside
    /// the workbook, else the chosen folder, else one in the documents.
    /// </summary>
    private static string PortableFolder(AppSettings settings)
    {
        var workbook = settings.WorkbookPath;
        // Only a workbook that still exists counts; a stale path falls through to the chosen
        // folder.
        if (workbook != null && File.Exists(workbook)
            && Path.GetDirectoryName(Path.GetFullPath(workbook)) is { } folder)
            return folder;

        var chosen = settings.DefaultFolder;
        if (chosen != null && Directory.Exists(chosen))
            return chosen;

        // Returned whether or not this folder exists yet.
        return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), "SARS Logbook");
    }
}
