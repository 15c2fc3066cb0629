/*
 * Diffs the current startup entries against a saved baseline snapshot and sorts each into added,
 * removed, modified or unchanged. Compare indexes the snapshot by Id and walks the current list
 * once. For each matched entry it asks DescribeChanges for one text per differing field. It then
 * sweeps the baseline for Ids that were never seen in the current list.
 */
namespace StartupMonitor.Shared.Models.Snapshot;

/// <summary>Compares the current startup entries with a saved snapshot.</summary>
public static class SnapshotComparator
{
    /// <summary>
    /// Entries are matched by Id. An Id only in the current list is added, an Id only in the
    /// snapshot is removed, and a matched entry is modified when its path, command line, status,
    /// publisher, location detail or (when both sides know it) SHA-256 differs.
    /// </summary>
    public static SnapshotComparisonResult Compare(BaselineSnapshot snapshot, List<StartupEntry> currentEntries)
    {
        var result = new SnapshotComparisonResult { SnapshotName = snapshot.Name };

        var baseline = new Dictionary<string, StartupEntrySnapshotItem>(StringComparer.Ordinal);
        foreach (var item in snapshot.Entries)
        {
            // TryAdd keeps the first snapshot item for a repeated Id, so a duplicate in the saved
            // file does not throw.
            baseline.TryAdd(item.Id, item);
        }

        var seen = new HashSet<string>(StringComparer.Ordinal);
        foreach (var entry in currentEntries)
        {
            // A repeated current Id is skipped after its first occurrence, so it is counted once
            // and never lands in two result lists.
            if (!seen.Add(entry.Id)) continue;

            if (!baseline.TryGetValue(entry.Id, out var old))
            {
                result.AddedEntries.Add(entry);
                continue;
            }

            var changes = DescribeChanges(old, entry);
            // An empty list means every compared field matched. If only the status moved from
            // Enabled to Disabled, the summary is the single text "Статус: Enabled → Disabled".
            if (changes.Count > 0)
            {
                result.ModifiedEntries.Add(new SnapshotModifiedEntryItem
                {
                    CurrentEntry = entry,
                    Summary = string.Join("; ", changes)
                });
            }
            else
            {
                result.UnchangedCount++;
            }
        }

        // This runs after the whole current list is walked, because seen must hold every current
        // Id before a baseline item can be called removed.
        foreach (var item in baseline.Values)
        {
            if (!seen.Contains(item.Id))
            {
                result.RemovedEntries.Add(item);
            }
        }

        return result;
    }

    private static List<string> DescribeChanges(StartupEntrySnapshotItem old, StartupEntry now)
    {
        var changes = new List<string>();

        if (old.Status != now.Status)
            changes.Add($"Статус: {old.Status} → {now.Status}");
        if (!SamePath(old.FilePath, now.FilePath))
            changes.Add($"Путь: {old.FilePath} → {now.FilePath}");
        // Null and empty command lines count as equal. The comparison is case-sensitive, unlike
        // path, publisher and location detail.
        if (!string.Equals(old.CommandLine ?? string.Empty, now.CommandLine ?? string.Empty, StringComparison.Ordinal))
            changes.Add($"Командная строка: {old.CommandLine} → {now.CommandLine}");
        if (!string.Equals(old.Publisher ?? string.Empty, now.Publisher ?? string.Empty, StringComparison.OrdinalIgnoreCase))
            changes.Add($"Издатель: {old.Publisher} → {now.Publisher}");
        if (!string.Equals(old.LocationDetail ?? string.Empty, now.LocationDetail ?? string.Empty, StringComparison.OrdinalIgnoreCase))
            changes.Add($"Расположение: {old.LocationDetail} → {now.LocationDetail}");
        // The hash is compared only when both sides have one, so a snapshot taken without hashes
        // never reports a hash change.
        if (!string.IsNullOrEmpty(old.SHA256) && !string.IsNullOrEmpty(now.SHA256)
            && !string.Equals(old.SHA256, now.SHA256, StringComparison.OrdinalIgnoreCase))
            changes.Add("Хэш SHA-256 файла изменился");

        return changes;
    }

    // Windows paths are case-insensitive.
    private static bool SamePath(string? a, string? b)
        => string.Equals((a ?? string.Empty).Trim(), (b ?? string.Empty).Trim(), StringComparison.OrdinalIgnoreCase);
}
