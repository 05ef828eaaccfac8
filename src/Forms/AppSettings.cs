using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;
using SARSLogbook.Logic;

namespace SARSLogbook.Forms;

/// <summary>
/// The things one user set on one computer: which workbook opens, how the window is laid
/// out, the theme. They are kept apart from the logbook workbook.
/// </summary>
public sealed class AppSettings {
    /// <summary>
    /// The recent list never holds more than this many entries.
    /// </summary>
    public const int RecentLimit = 10;

    /// <summary>Where the settings live. Overridable so a test does not touch the real settings.</summary>
    [JsonIgnore]
    public string FilePath { get; private set; } = DefaultPath;

    /// <summary>
    /// Read on every access, so the environment variable is checked each time Load runs.
    /// </summary>
    static string DefaultPath =>
        Environment.GetEnvironmentVariable("SARSLOGBOOK_SETTINGS") is { Length: > 0 } custom
            ? custom
            : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "SARSLogbook", "settings.json");


    public string? WorkbookPath { get; set; }
    /// <summary>
    /// System.Text.Json leaves these initial values in place for properties missing from the file,
    /// so an older settings file still gets the defaults.
    /// </summary>
    public int SplitterDistance { get; set; } = 520;

    /// <summary>
    /// The width the themed scrollbars are drawn at, in pixels. Zero leaves the system's
    /// width alone.
    /// </summary>
    public int ScrollBarWidth { get; set; }


    /// <summary>The folder to start in.</summary>
    public string? DefaultFolder { get; set; }


    /// <summary>Whether the window opens on the File page.</summary>
    public bool StartOnFilePage { get; set; }


    /// <summary>Whether the calendar starts closed.</summary>
    public bool CalendarCollapsed { get; set; }


    /// <summary>Whether the navigation menu starts closed.</summary>
    public bool NavigationCollapsed { get; set; }

    /// <summary>Whether the navigation menu has been taken off the sidebar altogether.</summary>
    public bool NavigationHidden { get; set; }


    /// <summary>Whether the window takes its accent from the Windows personalization settings.</summary>
    public bool UseWindowsAccent { get; set; }


    /// <summary>Which theme.</summary>
    public string Theme { get; set; } = "Light";

    /// <summary>The spacing of the layout.</summary>
    public string Density { get; set; } = "Standard";

    /// <summary>Which list is shown: the odometer, or the logbook itself.</summary>
    public string List { get; set; } = "odometer";


    /// <summary>The sheet grid's zoom, in percent.</summary>
    public int Zoom { get; set; } = 100;


    /// <summary>The most recent workbooks.</summary>
    public List<RecentLogbook> RecentLogbooks { get; set; } = [];

    /// <summary>
    /// The folder safety copies are written out to. Null until someone picks one.
    /// </summary>
    public string? SafetyFolder { get; set; }

    /// <summary>The home address, for working out distances.</summary>
    public MapPlace? Home { get; set; }

    /// <summary>The office address, for working out distances.</summary>
    public MapPlace? Office { get; set; }

    /// <summary>
    /// How often the sheet grid saves itself, in minutes. Zero switches it off.
    /// </summary>
    public int AutosaveMinutes { get; set; } = 5;

    /// <summary>
    /// How many earlier versions each save leaves behind. Zero leaves none.
    /// </summary>
    public int BackupCount { get; set; } = 10;

    /// <summary>Remembers a workbook at the front of the list, without adding a second entry for it.</summary>
    public void Remember(RecentLogbook entry) {
        // Paths are compared case-insensitively, so reopening a workbook moves it to the front
        // with the fresh entry instead of duplicating it.
        RecentLogbooks.RemoveAll(r => string.Equals(r.Path, entry.Path, StringComparison.OrdinalIgnoreCase));
        RecentLogbooks.Insert(0, entry);
        // The oldest entries beyond the limit drop off the end.
        if (RecentLogbooks.Count > RecentLimit)
            RecentLogbooks.RemoveRange(RecentLimit, RecentLogbooks.Count - RecentLimit);
    }


    // Where the form left its splitters, by layout key.
    public Dictionary<string, string> GridLayouts { get; set; } = new();


    // --- Reading and writing ---


    public static AppSettings Load() => LoadFrom(DefaultPath);


    /// <summary>A missing or unreadable file resets to the defaults rather than blocking the window.</summary>
    public static AppSettings LoadFrom(string path) {
        AppSettings settings;
        try {
            // A file holding just null also falls back to the defaults.
            settings = File.Exists(path)
                ? JsonSerializer.Deserialize<AppSettings>(File.ReadAllText(path)) ?? new AppSettings()
                : new AppSettings();
        }
        catch (Exception ex) when (ex is IOException or JsonException or UnauthorizedAccessException) {
            settings = new AppSettings();
        }
        // FilePath is not stored in the JSON, so it is set here and Save writes back to the file
        // that was read.
        settings.FilePath = path;
        return settings;
    }


    public void Save() {
        try {
            // This creates the settings folder on the first save.
            Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!);
            File.WriteAllText(FilePath, JsonSerializer.Serialize(this,
                new JsonSerializerOptions { WriteIndented = true }));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) {
            // Losing a preference is not worth stopping for.
        }
    }
}



/// <summary>
/// One entry of the recent workbooks list. Path identifies it, and TaxYear and BusinessShare are
/// only displayed.
/// </summary>
public sealed class RecentLogbook {
    public string Path { get; set; } = "";

    /// <summary>The tax year, for showing.</summary>
    public DateTime? TaxYear { get; set; }

    /// <summary>Business percentage, for showing.</summary>
    public decimal? BusinessShare { get; set; }

    public DateTime LastOpened { get; set; }
}
