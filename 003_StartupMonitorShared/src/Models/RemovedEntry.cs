namespace StartupMonitor.Shared.Models;

/// <summary>
/// An entry the program removed from the system, kept (AppConfig "removed") so it can be restored.
/// </summary>
public class RemovedEntry
{
    public string Id { get; set; } = Guid.NewGuid().ToString("N").Substring(0, 8);
    public string OriginalEntryId { get; set; } = string.Empty;
    public string Name { get; set; } = string.Empty;
    public string FilePath { get; set; } = string.Empty;
    public string Publisher { get; set; } = string.Empty;
    public EntryLocation Location { get; set; }
    public string LocationDetail { get; set; } = string.Empty;
    public DateTime DetectedAt { get; set; }
    public DateTime RemovedAt { get; set; } = DateTime.UtcNow;
    /// <summary>Why it was removed, e.g. "LockdownBlocked" or "AutoGuardBlocked:…".</summary>
    public string RemovalReason { get; set; } = string.Empty;
    /// <summary>What is needed to put the entry back (a registry backup and the like).</summary>
    public string RestorePayload { get; set; } = string.Empty;
}
