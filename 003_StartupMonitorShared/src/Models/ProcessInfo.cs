using System.Text.Json.Serialization;

namespace StartupMonitor.Shared.Models;

/// <summary>One running process in a <see cref="SystemPerformanceSnapshot"/>.</summary>
public class ProcessInfo
{
    public int ProcessId { get; set; }

    /// <summary>Alias of ProcessId used by the UI windows.</summary>
    [JsonIgnore]
    public int Pid
    {
        get => ProcessId;
        set => ProcessId = value;
    }

    public int ParentProcessId { get; set; }
    public string? ParentProcessName { get; set; }
    public string ProcessName { get; set; } = string.Empty;
    public string FilePath { get; set; } = string.Empty;
    public string CommandLine { get; set; } = string.Empty;
    public string Publisher { get; set; } = string.Empty;

    public double CpuUsagePercent { get; set; }
    public long WorkingSetBytes { get; set; }
    public double DiskReadBytesPerSec { get; set; }
    public double DiskWriteBytesPerSec { get; set; }
    public double NetworkBytesPerSec { get; set; }

    public bool IsSuspended { get; set; }
    public bool IsService { get; set; }
    public bool IsSystemProcess { get; set; }
    public bool IsBlocked { get; set; }

    /// <summary>Id of the startup entry that launches this process, if one was linked.</summary>
    public string? StartupEntryId { get; set; }
    public EntryLocation? StartupLocation { get; set; }
    public string? StartupLocationDetail { get; set; }

    /// <summary>The process was linked to a startup entry.</summary>
    [JsonIgnore]
    public bool IsStartupEntry => StartupEntryId != null;

    /// <summary>Same as IsStartupEntry; the audit exporters read this name.</summary>
    [JsonIgnore]
    public bool IsFromStartup => IsStartupEntry;

    public CliThreatInfo? ThreatInfo { get; set; }
}

/// <summary>System-wide load plus the process list (GetProcesses / ProcessSnapshot push).</summary>
public class SystemPerformanceSnapshot
{
    public double TotalCpuPercent { get; set; }
    public long UsedMemoryBytes { get; set; }
    public List<ProcessInfo> Processes { get; set; } = new();
}
