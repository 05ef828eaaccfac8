namespace SARSLogbook;

/// <summary>What the .NET 6 generator makes from the project's settings; on net48 it is written out.</summary>
internal static class ApplicationConfiguration
{
    public static void Initialize()
    {
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
    }
}
