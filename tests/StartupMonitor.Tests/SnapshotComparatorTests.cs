/*
 * Tests comparing a stored baseline snapshot with the current startup entries, matched by Id, into
 * added, removed, modified and unchanged groups.
 */
using StartupMonitor.Shared.Models;
using StartupMonitor.Shared.Models.Snapshot;

namespace StartupMonitor.Tests;

public class SnapshotComparatorTests
{
    /// <summary>
    /// Builds an enabled Registry_Run entry whose name is its Id and whose default path is derived
    /// from it.
    /// </summary>
    private static StartupEntry Entry(string id, EntryStatus status = EntryStatus.Enabled, string? path = null) => new()
    {
        Id = id, Name = id, FilePath = path ?? $@"C:\Apps\{id}.exe", Status = status, Location = EntryLocation.Registry_Run
    };

    [Fact]
    public void Finds_added_removed_and_modified_entries()
    {
        var snapshot = new BaselineSnapshot
        {
            Name = "До установки",
            Entries = new[] { Entry("same"), Entry("changed"), Entry("gone") }
                .Select(StartupEntrySnapshotItem.FromStartupEntry).ToList()
        };
        var current = new List<StartupEntry>
        {
            Entry("same", path: @"c:\apps\SAME.exe"),
            Entry("changed", EntryStatus.Disabled),
            Entry("new")
        };

        // "same" differs only in path case, "changed" only in status, "new" exists only now, and
        // "gone" exists only in the baseline.
        var result = SnapshotComparator.Compare(snapshot, current);

        Assert.Equal("До установки", result.SnapshotName);
        Assert.Equal("new", Assert.Single(result.AddedEntries).Id);
        Assert.Equal("gone", Assert.Single(result.RemovedEntries).Id);
        var modified = Assert.Single(result.ModifiedEntries);
        // The modified item refers to the object from the current list, not to a rebuilt copy.
        Assert.Same(current[1], modified.CurrentEntry);
        // The summary names the old and new status.
        Assert.Contains("Enabled → Disabled", modified.Summary);
        // Path case differs only: Windows paths compare case-insensitively.
        Assert.Equal(1, result.UnchangedCount);
        Assert.True(result.HasDifferences);
    }
}
