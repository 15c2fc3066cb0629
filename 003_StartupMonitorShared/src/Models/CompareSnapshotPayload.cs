namespace StartupMonitor.Shared.Models;

/// <summary>
/// Payload pro požadavek na porovnání s daným snapshotem.
/// </summary>
public record CompareSnapshotPayload(string SnapshotId);
