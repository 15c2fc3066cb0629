using StartupMonitor.Shared.Helpers;

namespace StartupMonitor.Shared.Models.Firewall;

/// <summary>How risky it is to block a process's network access.</summary>
public static class ProcessProtectionHelper
{
    /// <summary>
    /// Critical for the processes Windows cannot run without (by name or path); Warning for
    /// generic host processes and anything else that lives in the Windows folder; None otherwise.
    /// </summary>
    public static ProcessProtectionLevel EvaluateProtectionLevel(string processName, string? exePath)
    {
        if (SystemProtectionHelper.IsProtectedProcessName(processName) ||
            SystemProtectionHelper.IsProtectedProcessName(exePath))
        {
            return ProcessProtectionLevel.Critical;
        }

        if (SystemProtectionHelper.IsHostProcess(processName) || SystemProtectionHelper.IsHostProcess(exePath))
        {
            return ProcessProtectionLevel.Warning;
        }

        if (!string.IsNullOrWhiteSpace(exePath))
        {
            var windir = Environment.GetFolderPath(Environment.SpecialFolder.Windows);
            if (!string.IsNullOrEmpty(windir) &&
                exePath.Trim().Trim('"').StartsWith(windir.TrimEnd('\\') + "\\", StringComparison.OrdinalIgnoreCase))
            {
                return ProcessProtectionLevel.Warning;
            }
        }

        return ProcessProtectionLevel.None;
    }
}
