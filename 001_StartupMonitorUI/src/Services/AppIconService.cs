using System.IO;
using System.Windows.Media;

namespace StartupMonitor.UI.Services;

/// <summary>
/// Icons of the programs behind startup entries. IconLoaded reports an icon that became available
/// for a (cleaned) path, so entries with that path can refresh.
/// </summary>
public static class AppIconService
{
    /// <summary>(path, icon). May be raised off the UI thread.</summary>
    public static event Action<string, ImageSource>? IconLoaded;

    /// <summary>
    /// Turns a command line into the executable path without touching the disk: environment
    /// variables are expanded, a quoted path is unquoted, anything after ".exe" is dropped, and
    /// the native "\??\" prefix is removed.
    /// </summary>
    public static string FastCleanPath(string? commandLine)
    {
        if (string.IsNullOrWhiteSpace(commandLine)) return string.Empty;

        var path = Environment.ExpandEnvironmentVariables(commandLine.Trim());

        if (path.StartsWith('"'))
        {
            int closing = path.IndexOf('"', 1);
            path = closing > 0 ? path.Substring(1, closing - 1) : path.Trim('"');
        }
        else
        {
            int exe = path.IndexOf(".exe", StringComparison.OrdinalIgnoreCase);
            if (exe > 0) path = path.Substring(0, exe + 4);
        }

        if (path.StartsWith(@"\??\", StringComparison.Ordinal)) path = path.Substring(4);

        return path.Trim();
    }
}
