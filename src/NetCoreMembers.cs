namespace SARSLogbook;

/// <summary>
/// The .NET Core members this program calls that net48 and Polyfill lack, as extension members so
/// that the calls read as they would on .NET Core.
/// </summary>
internal static class NetCoreMembers
{
    extension(double)
    {
        public static bool IsFinite(double d) => !double.IsNaN(d) && !double.IsInfinity(d);
    }

    extension(Icon)
    {
        /// <summary>The file's first icon at the given size.</summary>
        public static Icon? ExtractIcon(string filePath, int id, int size) =>
            Icon.ExtractAssociatedIcon(filePath) is { } icon ? new Icon(icon, size, size) : null;
    }

    extension(string text)
    {
        public string Replace(string oldValue, string? newValue, StringComparison comparison)
        {
            var result = new System.Text.StringBuilder();
            int start = 0, at;
            while (oldValue.Length > 0 && (at = text.IndexOf(oldValue, start, comparison)) >= 0)
            {
                result.Append(text, start, at - start).Append(newValue);
                start = at + oldValue.Length;
            }
            return result.Append(text, start, text.Length - start).ToString();
        }
    }
}
