using StartupMonitor.Shared.Models;

namespace StartupMonitor.Shared.Helpers;

/// <summary>
/// Knows which Windows components must never be blocked, disabled or removed by the program.
/// </summary>
public static class SystemProtectionHelper
{
    // Processes Windows cannot run (or log on) without. Compared by file name, without ".exe".
    private static readonly HashSet<string> CriticalProcessNames = new(StringComparer.OrdinalIgnoreCase)
    {
        "system", "registry", "smss", "csrss", "wininit", "winlogon", "services", "lsass", "lsaiso",
        "svchost", "explorer", "dwm", "userinit", "logonui", "fontdrvhost", "sihost", "ctfmon",
        "taskhostw", "conhost", "autochk", "msmpeng", "securityhealthservice"
    };

    // Generic hosts that run other components: their path says nothing about what they run.
    private static readonly HashSet<string> HostProcessNames = new(StringComparer.OrdinalIgnoreCase)
    {
        "svchost", "rundll32", "dllhost", "taskhostw", "taskhost", "regsvr32", "wmiprvse", "conhost"
    };

    // Services and drivers whose loss breaks the system or its protection.
    private static readonly HashSet<string> CriticalServiceNames = new(StringComparer.OrdinalIgnoreCase)
    {
        "RpcSs", "RpcEptMapper", "DcomLaunch", "LSM", "SamSs", "EventLog", "PlugPlay", "Power",
        "ProfSvc", "gpsvc", "Schedule", "Winmgmt", "CryptSvc", "BFE", "MpsSvc", "WinDefend",
        "WdFilter", "WdNisSvc", "WdBoot", "Dhcp", "Dnscache", "nsi", "Tcpip", "AFD", "NetBT",
        "BrokerInfrastructure", "SystemEventsBroker", "CoreMessagingRegistrar", "TrustedInstaller",
        "wuauserv", "UserManager", "StateRepository", "TimeBrokerSvc", "AudioSrv", "AudioEndpointBuilder",
        "Ntfs", "disk", "volmgr", "volsnap", "partmgr", "ACPI", "pci", "storahci", "stornvme", "mountmgr",
        "KSecDD", "CNG", "FltMgr", "Wof", "WinSock2"
    };

    /// <summary>
    /// True when a name, path or blacklist value names a critical Windows process
    /// (e.g. "lsass.exe", "C:\Windows\System32\svchost.exe", "winlogon").
    /// </summary>
    public static bool IsProtectedProcessName(string? nameOrPath)
    {
        var name = BareName(nameOrPath);
        return name.Length > 0 && CriticalProcessNames.Contains(name);
    }

    /// <summary>True when the path or name is a generic host process such as svchost.exe or rundll32.exe.</summary>
    public static bool IsHostProcess(string? nameOrPath)
    {
        var name = BareName(nameOrPath);
        return name.Length > 0 && HostProcessNames.Contains(name);
    }

    /// <summary>
    /// True for entries that keep Windows itself running: the Winlogon shell/userinit, BootExecute's
    /// autochk, critical services and drivers (by service name), and entries that start a critical
    /// process directly. Entries merely hosted by svchost/rundll32 are not protected by that alone.
    /// </summary>
    public static bool IsProtectedSystemEntry(StartupEntry? entry)
    {
        if (entry == null) return false;

        if (entry.Location is EntryLocation.Service or EntryLocation.Driver)
        {
            if (CriticalServiceNames.Contains((entry.LocationDetail ?? string.Empty).Trim()) ||
                CriticalServiceNames.Contains((entry.Name ?? string.Empty).Trim()))
            {
                return true;
            }
        }

        if (entry.Location == EntryLocation.BootExecute &&
            ((entry.CommandLine ?? string.Empty).Contains("autochk", StringComparison.OrdinalIgnoreCase) ||
             (entry.FilePath ?? string.Empty).Contains("autochk", StringComparison.OrdinalIgnoreCase)))
        {
            return true;
        }

        var fileName = BareName(entry.FilePath);
        return fileName.Length > 0 && CriticalProcessNames.Contains(fileName) && !HostProcessNames.Contains(fileName);
    }

    /// <summary>
    /// File name without folder, quotes, arguments or ".exe". Windows paths use '\' whatever the
    /// host, so both separators are split here.
    /// </summary>
    private static string BareName(string? nameOrPath)
    {
        if (string.IsNullOrWhiteSpace(nameOrPath)) return string.Empty;

        var text = nameOrPath.Trim();
        if (text.StartsWith('"'))
        {
            var close = text.IndexOf('"', 1);
            text = close > 0 ? text.Substring(1, close - 1) : text.Trim('"');
        }
        else
        {
            // An unquoted command line: cut the arguments after ".exe".
            var exe = text.IndexOf(".exe", StringComparison.OrdinalIgnoreCase);
            if (exe >= 0) text = text.Substring(0, exe + 4);
        }

        var slash = text.LastIndexOfAny(new[] { '\\', '/' });
        if (slash >= 0) text = text.Substring(slash + 1);

        if (text.EndsWith(".exe", StringComparison.OrdinalIgnoreCase))
            text = text.Substring(0, text.Length - 4);

        return text.Trim();
    }
}
