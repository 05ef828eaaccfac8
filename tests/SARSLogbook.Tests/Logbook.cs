using SARSLogbook.Data;
using SARSLogbook.Forms;

namespace SARSLogbook.Tests;

/// <summary>
/// The program as <c>Program</c> joins it: a main window over a lists file in a folder of its own, with
/// settings in a file of their own. Built and used on the UI thread.
/// </summary>
internal sealed class Logbook : IDisposable
{
    public Logbook(Action<AppSettings>? settle = null, Action<LogbookFile>? fill = null)
    {
        Folder = Path.Combine(Path.GetTempPath(), "sarslogbook-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(Folder);
        Settings = AppSettings.LoadFrom(Path.Combine(Folder, "settings.json"));
        Settings.SafetyFolder = Path.Combine(Folder, "safety");
        settle?.Invoke(Settings);
        Settings.Save();
        Store = new LogbookFile(Folder);
        fill?.Invoke(Store);
        Store.CheckConnection();
        Form = new MainForm(Store, Settings) { WindowState = FormWindowState.Normal };
        Form.Show();
        Ui.Pump(() => Form.Loaded);
    }

    public string Folder { get; }
    public AppSettings Settings { get; }
    public LogbookFile Store { get; }
    public MainForm Form { get; }

    public string PathOf(string name) => Path.Combine(Folder, name);

    public void Dispose()
    {
        Form.Dispose();
        try { Directory.Delete(Folder, true); } catch (IOException) { }
    }
}
