using System.Reflection;

namespace SARSLogbook.Logic;

/// <summary>The application's name and version, shown in the main window title and on the About splash.</summary>
public static class AppInfo
{
    /// <summary>The name of the program, shown in main window title and on the About splash.</summary>
    public const string Name = "SARS Logbook";

    /// <summary>A window title carrying the version, eg "SARS Logbook - ver 2026.1.46".</summary>
    public static string Title => TitleFor(Version);

    /// <summary>The window title carrying a given version, eg "SARS Logbook - ver 2026.1.46".</summary>
    public static string TitleFor(string version) => $"{Name} - ver {version}";

    /// <summary>
    /// The version a build stamps into its assembly, eg "2026.1.46" — the
    /// informational version the build writes, without any build metadata
    /// appended (a "+sha" suffix)
    /// </summary>
    public static string VersionOf(Assembly assembly)
    {
        var informational = assembly.GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion;
        // Without an informational version, the assembly version is cut to three parts, eg
        // 2026.1.46.0 gives "2026.1.46".
        if (string.IsNullOrWhiteSpace(informational))
            return assembly.GetName().Version?.ToString(3) ?? "0.0.0";

        // strip any build metadata: "2026.1.46+2adfe68" -> "2026.1.46"
        var plus = informational.IndexOf('+');
        // Everything from the first '+' on is dropped, and a version without one is returned
        // whole.
        return plus < 0 ? informational : informational[..plus];
    }

    /// <summary>The version stamped into this build.</summary>
    public static string Version { get; } = VersionOf(typeof(AppInfo).Assembly);
}
