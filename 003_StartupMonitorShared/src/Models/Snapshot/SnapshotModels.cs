using System.Text.Json.Serialization;

namespace StartupMonitor.Shared.Models.Snapshot;

/// <summary>A saved picture of all startup entries at one moment.</summary>
public class BaselineSnapshot
{
    public string Id { get; set; } = string.Empty;
    public string Name { get; set; } = string.Empty;
    public string? Description { get; set; }
    public DateTime CreatedAt { get; set; }
    public string MachineName { get; set; } = string.Empty;
    public string OsVersion { get; set; } = string.Empty;
    public List<StartupEntrySnapshotItem> Entries { get; set; } = new();

    [JsonIgnore]
    public int EntriesCount => Entries.Count;
}

/// <summary>The part of a startup entry that a snapshot keeps and compares.</summary>
public class StartupEntrySnapshotItem
{
    public string Id { get; set; } = string.Empty;
    public string Name { get; set; } = string.Empty;
    public string FilePath { get; set; } = string.Empty;
    public string CommandLine { get; set; } = string.Empty;
    public string Publisher { get; set; } = string.Empty;
    public EntryLocation Location { get; set; }
    public string LocationDetail { get; set; } = string.Empty;
    public EntryStatus Status { get; set; }
    public string? SHA256 { get; set; }

    public static StartupEntrySnapshotItem FromStartupEntry(StartupEntry entry) => new()
    {
        Id = entry.Id,
        Name = entry.Name,
        FilePath = entry.FilePath,
        CommandLine = entry.CommandLine,
        Publisher = entry.Publisher,
        Location = entry.Location,
        LocationDetail = entry.LocationDetail,
        Status = entry.Status,
        SHA256 = entry.SHA256
    };
}

/// <summary>An entry present in both the snapshot and now, with what changed.</summary>
public class SnapshotModifiedEntryItem
{
    public StartupEntry CurrentEntry { get; set; } = new();
    /// <summary>The changes, e.g. "Статус: Enabled → Disabled; Путь: a → b".</summary>
    public string Summary { get; set; } = string.Empty;
}

/// <summary>Differences between a snapshot and the current entries.</summary>
public class SnapshotComparisonResult
{
    public string SnapshotName { get; set; } = string.Empty;
    public List<StartupEntry> AddedEntries { get; set; } = new();
    public List<SnapshotModifiedEntryItem> ModifiedEntries { get; set; } = new();
    public List<StartupEntrySnapshotItem> RemovedEntries { get; set; } = new();
    public int UnchangedCount { get; set; }

    [JsonIgnore]
    public bool HasDifferences => AddedEntries.Count > 0 || ModifiedEntries.Count > 0 || RemovedEntries.Count > 0;
}
