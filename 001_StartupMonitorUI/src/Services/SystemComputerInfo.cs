using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using Microsoft.Win32;

namespace StartupMonitor.UI.Services;

/// <summary>
/// A snapshot of this computer (hardware, Windows, disks) for the system information window and
/// the audit report. The window shows it through ToString, which is the report text.
/// </summary>
public class SystemComputerInfo
{
    public string CpuName { get; set; } = string.Empty;
    public int LogicalProcessors { get; set; }
    public long TotalMemoryBytes { get; set; }
    public string OsName { get; set; } = string.Empty;
    public string OsBuild { get; set; } = string.Empty;
    public string MachineName { get; set; } = string.Empty;
    public string UserName { get; set; } = string.Empty;
    public TimeSpan Uptime { get; set; }
    public List<DiskInfo> Disks { get; set; } = new();
    public DateTime CollectedAt { get; set; }

    public class DiskInfo
    {
        public string Name { get; set; } = string.Empty;
        public string Format { get; set; } = string.Empty;
        public long TotalBytes { get; set; }
        public long FreeBytes { get; set; }
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct MEMORYSTATUSEX
    {
        public uint dwLength;
        public uint dwMemoryLoad;
        public ulong ullTotalPhys;
        public ulong ullAvailPhys;
        public ulong ullTotalPageFile;
        public ulong ullAvailPageFile;
        public ulong ullTotalVirtual;
        public ulong ullAvailVirtual;
        public ulong ullAvailExtendedVirtual;
    }

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool GlobalMemoryStatusEx(ref MEMORYSTATUSEX buffer);

    /// <summary>Reads everything anew; a part that cannot be read stays empty.</summary>
    public static SystemComputerInfo Collect()
    {
        var info = new SystemComputerInfo
        {
            LogicalProcessors = Environment.ProcessorCount,
            MachineName = Environment.MachineName,
            UserName = $@"{Environment.UserDomainName}\{Environment.UserName}",
            Uptime = TimeSpan.FromMilliseconds(Environment.TickCount64),
            CollectedAt = DateTime.Now
        };

        try
        {
            using var cpu = Registry.LocalMachine.OpenSubKey(@"HARDWARE\DESCRIPTION\System\CentralProcessor\0");
            info.CpuName = (cpu?.GetValue("ProcessorNameString") as string)?.Trim() ?? string.Empty;
        }
        catch (Exception ex)
        {
            App.Log($"SystemComputerInfo: процессор не прочитан: {ex.Message}");
        }

        try
        {
            using var nt = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Windows NT\CurrentVersion");
            var product = nt?.GetValue("ProductName") as string ?? RuntimeInformation.OSDescription;
            var display = nt?.GetValue("DisplayVersion") as string;
            info.OsName = string.IsNullOrEmpty(display) ? product : $"{product} {display}";
            var build = nt?.GetValue("CurrentBuildNumber") as string ?? Environment.OSVersion.Version.Build.ToString();
            info.OsBuild = nt?.GetValue("UBR") is int ubr ? $"{build}.{ubr}" : build;
        }
        catch (Exception ex)
        {
            info.OsName = RuntimeInformation.OSDescription;
            info.OsBuild = Environment.OSVersion.Version.ToString();
            App.Log($"SystemComputerInfo: версия Windows не прочитана: {ex.Message}");
        }

        try
        {
            var memory = new MEMORYSTATUSEX { dwLength = (uint)Marshal.SizeOf<MEMORYSTATUSEX>() };
            if (GlobalMemoryStatusEx(ref memory))
            {
                info.TotalMemoryBytes = (long)memory.ullTotalPhys;
            }
        }
        catch (Exception ex) when (ex is DllNotFoundException or EntryPointNotFoundException)
        {
            App.Log($"SystemComputerInfo: память не прочитана: {ex.Message}");
        }

        try
        {
            foreach (var drive in DriveInfo.GetDrives())
            {
                if (drive.DriveType != DriveType.Fixed || !drive.IsReady) continue;
                info.Disks.Add(new DiskInfo
                {
                    Name = drive.Name,
                    Format = drive.DriveFormat,
                    TotalBytes = drive.TotalSize,
                    FreeBytes = drive.TotalFreeSpace
                });
            }
        }
        catch (Exception ex)
        {
            App.Log($"SystemComputerInfo: диски не прочитаны: {ex.Message}");
        }

        return info;
    }

    /// <summary>Plain text with the localized section and field names, for the clipboard.</summary>
    public string ToReportString()
    {
        var loc = LocalizationService.Instance;
        var sb = new StringBuilder();

        sb.AppendLine($"{loc.SysInfoTitle} ({CollectedAt:yyyy-MM-dd HH:mm:ss})");
        sb.AppendLine();
        sb.AppendLine($"[{loc.SysInfoCardHardware}]");
        sb.AppendLine($"{loc.SysInfoCpu}: {CpuName}");
        sb.AppendLine($"{loc.SysInfoCores}: {LogicalProcessors}");
        sb.AppendLine($"{loc.SysInfoRam}: {FormatGb(TotalMemoryBytes)}");
        sb.AppendLine();
        sb.AppendLine($"[{loc.SysInfoCardOs}]");
        sb.AppendLine($"{loc.SysInfoOsName}: {OsName}");
        sb.AppendLine($"{loc.SysInfoBuild}: {OsBuild}");
        sb.AppendLine($"{loc.SysInfoMachine}: {MachineName}");
        sb.AppendLine($"{loc.SysInfoUser}: {UserName}");
        sb.AppendLine($"{loc.SysInfoUptime}: {Uptime:d\\.hh\\:mm}");
        sb.AppendLine();
        sb.AppendLine($"[{loc.SysInfoCardDisks}]");
        foreach (var disk in Disks)
        {
            sb.AppendLine($"{disk.Name} ({disk.Format}): {FormatGb(disk.FreeBytes)} / {FormatGb(disk.TotalBytes)}");
        }

        return sb.ToString().TrimEnd();
    }

    public override string ToString() => ToReportString();

    private static string FormatGb(long bytes) => $"{bytes / (1024.0 * 1024 * 1024):F1} GB";
}
