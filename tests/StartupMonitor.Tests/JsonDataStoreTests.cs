using StartupMonitor.Service.Services;
using StartupMonitor.Shared.Models;

namespace StartupMonitor.Tests;

public sealed class JsonDataStoreTests : IDisposable
{
    /// <summary>
    /// Each test gets its own temp folder, which Dispose deletes with its contents.
    /// </summary>
    private readonly string _folder = Directory.CreateTempSubdirectory("startup-monitor-store-").FullName;
    private string ConfigPath => Path.Combine(_folder, "startup-monitor.json");

    public void Dispose() => Directory.Delete(_folder, recursive: true);

    private static StartupEntry Entry(string id, string name, string detail = @"HKLM\Software\Microsoft\Windows\CurrentVersion\Run") => new()
    {
        Id = id, Name = name, FilePath = $@"C:\Apps\{name}.exe", Location = EntryLocation.Registry_Run, LocationDetail = detail
    };

    [Fact]
    public void Revision_moves_on_every_change_and_the_change_reaches_the_file()
    {
        var store = new JsonDataStore(ConfigPath, (_, _) => { });
        var start = store.Revision;

        // Loading does not move Revision.
        var config = store.Load();
        Assert.Equal(start, store.Revision);

        Assert.True(store.AddEntry(Entry("a", "Updater"), skipBroadcast: true));
        // A repeated id is refused and leaves Revision alone, so two adds give start + 1.
        Assert.False(store.AddEntry(Entry("a", "Updater"), skipBroadcast: true));
        Assert.Equal(start + 1, store.Revision);
        config.Settings.HistoryDays = 7;
        store.Save(config);
        Assert.Equal(start + 2, store.Revision);

        // A fresh store on the same path proves the change was written to the file.
        var reopened = new JsonDataStore(ConfigPath, (_, _) => { }).Load();
        Assert.Equal("a", Assert.Single(reopened.Entries).Id);
        Assert.Equal(7, reopened.Settings.HistoryDays);
    }

    [Fact]
    public void Saving_an_older_copy_keeps_changes_made_since_it_was_loaded()
    {
        var store = new JsonDataStore(ConfigPath, (_, _) => { });
        // Both copies are loaded before either save. Saving the second must not wipe the rule that
        // the first added.
        var first = store.Load();
        var second = store.Load();

        first.Blacklist.Add(new BlacklistRule { Value = @"C:\Apps\bad.exe" });
        store.Save(first);
        second.Settings.StrictMode = true;
        store.Save(second);

        var stored = store.Load();
        Assert.Equal(@"C:\Apps\bad.exe", Assert.Single(stored.Blacklist).Value);
        Assert.True(stored.Settings.StrictMode);
    }

    [Fact]
    public void Deduplication_keeps_the_first_of_entries_sharing_an_id_or_a_place()
    {
        var store = new JsonDataStore(ConfigPath, (_, _) => { });
        var config = store.Load();
        // "a"/Other repeats an id. "b" repeats the place with only letter case differing. "c" has
        // another key, so it stays.
        config.Entries.AddRange([
            Entry("a", "Updater"),
            Entry("a", "Other"),
            Entry("b", "UPDATER", @"hklm\software\microsoft\windows\currentversion\run"),
            Entry("c", "Updater", @"HKCU\Software\Microsoft\Windows\CurrentVersion\Run")
        ]);
        store.Save(config);

        store.DeduplicateEntries();

        var kept = store.Load().Entries;
        Assert.Equal(["a", "c"], kept.Select(e => e.Id));
        // The first of a duplicate pair is kept, not the later one.
        Assert.Equal("Updater", kept[0].Name);
    }

    [Fact]
    public void Removed_entries_are_dropped_by_reason_in_any_letter_case()
    {
        var store = new JsonDataStore(ConfigPath, (_, _) => { });
        store.AddRemovedEntry(new RemovedEntry { OriginalEntryId = "a", RemovalReason = "LockdownBlocked" });
        store.AddRemovedEntry(new RemovedEntry { OriginalEntryId = "b", RemovalReason = "lockdownblocked" });
        store.AddRemovedEntry(new RemovedEntry { OriginalEntryId = "c", RemovalReason = "Blacklist" });

        // The reason matches regardless of case and the count removed is returned. A second call
        // finds none.
        Assert.Equal(2, store.RemoveRemovedEntriesByReason("LockdownBlocked"));

        Assert.Equal("c", Assert.Single(store.GetRemovedEntries()).OriginalEntryId);
        Assert.Equal(0, store.RemoveRemovedEntriesByReason("LockdownBlocked"));
    }
}
