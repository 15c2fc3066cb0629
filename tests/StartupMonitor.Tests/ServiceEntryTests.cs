/*
 * Puts startup entries and blacklist rules into a ServiceHarness store, through a config file,
 * directly, or through WatcherHelper. It then sends disable, enable, delay, removal, restore and
 * blacklist commands, checking the reply type, the stored entry and the files on disk.
 * Startup-folder entries use a real file under the harness folder, so disabling and removing them
 * show up as renames and deletions. Registry entries cannot be changed here and are expected to
 * answer Error while keeping their status. Stale-entry cleanup and the reading of Appx manifests
 * are called directly as static helpers.
 */
using Microsoft.Extensions.Logging.Abstractions;
using StartupMonitor.Service.Services;
using StartupMonitor.Shared.Models;

namespace StartupMonitor.Tests;

/// <summary>Entry and blacklist jobs, driven through PipeServer as the UI drives them.</summary>
[Collection(ServiceCollection.Name)]
public class ServiceEntryTests
{
    /// <summary>A file in a startup folder, recorded as StartupFolderWatcher records it.</summary>
    private static (StartupEntry Entry, string File) AddStartupFile(ServiceHarness service)
    {
        var folder = Directory.CreateDirectory(Path.Combine(service.Folder, "Startup")).FullName;
        var file = Path.Combine(folder, "tool.cmd");
        File.WriteAllText(file, "@echo off");
        var entry = new StartupEntry { Name = "tool.cmd", FilePath = file, Location = EntryLocation.StartupFolder, LocationDetail = folder };
        // The Id comes from WatcherHelper.ComputeStableId, so it matches what a watcher computes
        // for the same file and location.
        entry.Id = WatcherHelper.ComputeStableId(entry);
        service.Store.AddEntry(entry, skipBroadcast: false);
        return (entry, file);
    }

    private static StartupEntry Stored(ServiceHarness service, string id) => service.Store.FindEntry(e => e.Id == id)!;

    [Fact]
    public async Task Entries_from_the_config_file_come_back_in_full_and_as_delta()
    {
        // The callback writes the config file before the service loads it. Location and Status are
        // given as numbers: 16 is read back as ScheduledTask and Status 1 as Disabled.
        using var service = new ServiceHarness(folder => File.WriteAllText(Path.Combine(folder, "startup-monitor.json"), """
            {
              "language": "ru",
              "entries": [
                { "id": "a1", "Name": "Updater", "FilePath": "C:\\Apps\\updater.exe", "Location": 0,
                  "LocationDetail": "HKLM\\Software\\Microsoft\\Windows\\CurrentVersion\\Run\\Updater", "Status": 0 },
                { "id": "b2", "Name": "Sync", "FilePath": "C:\\Apps\\sync.exe", "Location": 16,
                  "LocationDetail": "\\Sync", "Status": 1 }
              ]
            }
            """));

        var all = ServiceHarness.Read<List<StartupEntry>>(await service.Send("GetAllEntries"));
        Assert.Equal(["a1", "b2"], all.Select(e => e.Id));
        Assert.Equal(EntryLocation.ScheduledTask, all[1].Location);
        Assert.Equal(EntryStatus.Disabled, all[1].Status);

        // Revision 0 asks for everything. The reply's NewRevision is the value to send on the next
        // request.
        var first = await service.Send("GetEntriesDelta", new EntriesRevisionRequest(0));
        Assert.Equal("GetEntriesDeltaResponse", first.Type);
        var delta = ServiceHarness.Read<EntriesDeltaResponse>(first);
        Assert.True(delta.IsModified);
        Assert.Equal(["a1", "b2"], delta.Entries!.Select(e => e.Id));
        // The client's revision is current: nothing to send.
        Assert.Equal("NotModified", (await service.Send("GetEntriesDelta", new EntriesRevisionRequest(delta.NewRevision))).Type);
    }

    [Fact]
    public async Task Blacklist_rules_are_added_applied_listed_and_removed()
    {
        using var service = new ServiceHarness();
        var dropper = new StartupEntry
        {
            Id = "d1", Name = "dropper", FilePath = @"C:\Users\Bob\AppData\Local\Temp\dropper.exe", Location = EntryLocation.Registry_Run,
            LocationDetail = @"HKCU\Software\Microsoft\Windows\CurrentVersion\Run\dropper"
        };
        service.Store.AddEntry(dropper, skipBroadcast: false);
        // The wildcard stands for any user name and any exe in that Temp folder, so it covers the
        // dropper's path.
        var rule = new BlacklistRule { MatchType = BlacklistMatchType.Wildcard, Value = @"C:\Users\*\AppData\Local\Temp\*.exe", Action = BlacklistAction.Block };

        Assert.Equal("Success", (await service.Send("AddToBlacklist", rule)).Type);
        // The new rule is applied to the entries already found.
        Assert.Equal((EntryStatus.Blocked, true), (Stored(service, "d1").Status, Stored(service, "d1").FromBlacklist));
        var listed = await service.Send("GetBlacklist");
        Assert.Equal("GetBlacklistResponse", listed.Type);
        var stored = Assert.Single(ServiceHarness.Read<List<BlacklistRule>>(listed));
        // The listed rule keeps the Id, value and action it was added with.
        Assert.Equal((rule.Id, rule.Value, BlacklistAction.Block), (stored.Id, stored.Value, stored.Action));

        // A rule naming a process Windows cannot run without is refused.
        var refused = await service.Send("AddToBlacklist", new BlacklistRule { MatchType = BlacklistMatchType.Name, Value = "winlogon.exe" });
        Assert.Equal("Error", refused.Type);

        // Removal takes the rule's Id, and afterwards the list is empty.
        Assert.Equal("Success", (await service.Send("RemoveFromBlacklist", rule.Id)).Type);
        Assert.Empty(ServiceHarness.Read<List<BlacklistRule>>(await service.Send("GetBlacklist")));
    }

    [Fact]
    public async Task The_uis_block_of_a_registry_entry_matches_it_by_its_location_detail()
    {
        using var service = new ServiceHarness();
        var entry = new StartupEntry
        {
            Id = "r1", Name = "Updater", FilePath = @"C:\Apps\updater.exe", Location = EntryLocation.Registry_Run,
            LocationDetail = @"HKCU\Software\Microsoft\Windows\CurrentVersion\Run\Updater"
        };
        service.Store.AddEntry(entry, skipBroadcast: false);

        // The rule MainViewModel.BlockEntryAsync sends for a registry entry.
        var rule = new BlacklistRule { MatchType = BlacklistMatchType.Path, Value = entry.LocationDetail, Action = BlacklistAction.Block };
        Assert.Equal("Success", (await service.Send("AddToBlacklist", rule)).Type);

        // The Blocked status shows that a Path rule is matched against the entry's registry
        // location as well as against its file path.
        Assert.Equal(EntryStatus.Blocked, Stored(service, "r1").Status);
    }

    [Fact]
    public void A_watcher_hears_that_an_entry_is_new_only_when_it_is_first_stored()
    {
        using var service = new ServiceHarness();
        var entry = new StartupEntry { Name = "tool.cmd", FilePath = Path.Combine(service.Folder, "tool.cmd"), Location = EntryLocation.StartupFolder, LocationDetail = service.Folder };
        entry.Id = WatcherHelper.ComputeStableId(entry);
        var notifications = service.Get<NotificationService>();

        // AddOrUpdate returns true only when the entry is stored for the first time. A second call
        // with the same Id returns false.
        Assert.True(WatcherHelper.AddOrUpdate(service.Store, notifications, entry));
        Assert.True(service.Store.EntryExists(entry.Id));
        Assert.False(WatcherHelper.AddOrUpdate(service.Store, notifications, entry));
    }

    [Fact]
    public async Task Startup_folder_entry_is_disabled_enabled_removed_and_restored_on_disk()
    {
        using var service = new ServiceHarness();
        var (entry, file) = AddStartupFile(service);

        // Disabling a startup-folder file renames it with a .disabled suffix, and enabling renames
        // it back.
        Assert.Equal("Success", (await service.Send("DisableEntry", entry.Id)).Type);
        Assert.False(File.Exists(file));
        Assert.True(File.Exists(file + ".disabled"));
        Assert.Equal(EntryStatus.Disabled, Stored(service, entry.Id).Status);

        Assert.Equal("Success", (await service.Send("EnableEntry", entry.Id)).Type);
        Assert.True(File.Exists(file));
        Assert.False(File.Exists(file + ".disabled"));
        Assert.Equal(EntryStatus.Enabled, Stored(service, entry.Id).Status);

        // Removal deletes both the file and the entry, but keeps a RemovedEntry that holds the
        // original Id.
        Assert.Equal("Success", (await service.Send("RemoveFromSystem", entry.Id)).Type);
        Assert.False(File.Exists(file));
        Assert.False(service.Store.EntryExists(entry.Id));
        var removedResponse = await service.Send("GetRemovedEntries");
        Assert.Equal("GetRemovedEntriesResponse", removedResponse.Type);
        var removed = Assert.Single(ServiceHarness.Read<List<RemovedEntry>>(removedResponse));
        Assert.Equal(entry.Id, removed.OriginalEntryId);

        // RestoreEntry takes the RemovedEntry's own Id and writes the file back with its earlier
        // content.
        Assert.Equal("Success", (await service.Send("RestoreEntry", removed.Id)).Type);
        Assert.Equal("@echo off", File.ReadAllText(file));
        Assert.Empty(ServiceHarness.Read<List<RemovedEntry>>(await service.Send("GetRemovedEntries")));
    }

    [Fact]
    public async Task Registry_entry_disable_enable_and_removal_answer_this_machines_error_and_keep_the_entry()
    {
        using var service = new ServiceHarness();
        var entry = new StartupEntry
        {
            Name = "Updater", FilePath = @"C:\Apps\updater.exe", Location = EntryLocation.Registry_Run,
            LocationDetail = @"HKCU\Software\Microsoft\Windows\CurrentVersion\Run\Updater"
        };
        entry.Id = WatcherHelper.ComputeStableId(entry);
        service.Store.AddEntry(entry, skipBroadcast: false);

        // There is no Windows registry here: a failed disable or enable leaves the status as it was.
        Assert.Equal("Error", (await service.Send("DisableEntry", entry.Id)).Type);
        Assert.Equal(EntryStatus.Enabled, Stored(service, entry.Id).Status);
        // Disabled is set in the store directly, so EnableEntry has a disabled entry to act on.
        entry.Status = EntryStatus.Disabled;
        service.Store.UpdateEntry(entry);
        Assert.Equal("Error", (await service.Send("EnableEntry", entry.Id)).Type);
        Assert.Equal(EntryStatus.Disabled, Stored(service, entry.Id).Status);

        var response = await service.Send("RemoveFromSystem", entry.Id);

        // The removal's failure is reported too, and nothing is recorded as removed.
        Assert.Equal("Error", response.Type);
        Assert.False(string.IsNullOrWhiteSpace(response.Payload));
        Assert.True(service.Store.EntryExists(entry.Id));
        Assert.Empty(service.Store.GetRemovedEntries());
    }

    [Fact]
    public async Task Delayed_entry_leaves_autostart_until_the_delay_is_cancelled()
    {
        using var service = new ServiceHarness();
        var (entry, file) = AddStartupFile(service);

        // The requested value 2 is stored as DelaySeconds 5, as the assertion below checks.
        Assert.Equal("Success", (await service.Send("SetDelayedEntry", new SetDelayedEntryPayload(entry.Id, 2))).Type);
        // While delayed, the entry is out of autostart, so its file is gone from the startup
        // folder.
        Assert.False(File.Exists(file));
        var delayed = Stored(service, entry.Id);
        Assert.Equal((EntryStatus.Delayed, 5), (delayed.Status, delayed.DelaySeconds));

        Assert.Equal("Success", (await service.Send("CancelDelayedEntry", new CancelDelayedEntryPayload(entry.Id))).Type);
        Assert.True(File.Exists(file));
        Assert.Equal(EntryStatus.Enabled, Stored(service, entry.Id).Status);

        // Only a delayed entry can have its delay cancelled.
        Assert.Equal("Error", (await service.Send("CancelDelayedEntry", new CancelDelayedEntryPayload(entry.Id))).Type);
    }
    [Fact]
    public void Stale_cleanup_drops_a_deleted_startup_folder_file_while_another_file_stays()
    {
        using var service = new ServiceHarness();
        var folder = Path.Combine(service.Folder, "Startup");
        StartupEntry FolderFile(string name)
        {
            // Shaped as StartupFolderWatcher and the scanner's ScanFolder shape it.
            var entry = new StartupEntry { Name = name, FilePath = Path.Combine(folder, name), Location = EntryLocation.StartupFolder, LocationDetail = folder };
            entry.Id = WatcherHelper.ComputeStableId(entry);
            return entry;
        }
        // These registry entries are added to the second scan only, to make it larger than the
        // first.
        var others = Enumerable.Range(0, 100).Select(i => new StartupEntry
        {
            Name = $"App{i}", FilePath = $@"C:\Appspp{i}.exe", Location = EntryLocation.Registry_Run,
            LocationDetail = $@"HKCU\Software\Microsoft\Windows\CurrentVersion\Run\App{i}"
        }).ToList();

        // A small scan is matched entry by entry; one of over 100 entries through the cached sets.
        foreach (var scan in new[] { new List<StartupEntry> { FolderFile("Bar.lnk") }, [FolderFile("Bar.lnk"), .. others] })
        {
            // The stored list is rebuilt on each pass, because cleanup removes stale entries from
            // it in place.
            var stored = new List<StartupEntry> { FolderFile("Foo.lnk"), FolderFile("Bar.lnk") };
            // Foo.lnk is in neither scan and is dropped, while Bar.lnk is in both and stays.
            EntryOperations.CleanupStaleEntries(stored, service.Store, scan, NullLogger.Instance, DateTime.UtcNow, []);
            Assert.Equal(["Bar.lnk"], stored.Select(e => e.Name));
        }
    }

    [Fact]
    public void Appx_startup_task_program_is_read_from_the_extension_then_from_the_application()
    {
        using var service = new ServiceHarness();
        var manifest = Path.Combine(service.Folder, "AppxManifest.xml");
        // The two manifests differ only in the Executable attribute on the startup-task extension.
        string Manifest(string extensionExecutable) => $"""
            <Package xmlns="http://schemas.microsoft.com/appx/manifest/foundation/windows10"
                     xmlns:desktop="http://schemas.microsoft.com/appx/manifest/desktop/windows10">
              <Applications>
                <Application Id="App" Executable="VFS\ProgramFilesX64\Vendor\app.exe">
                  <VisualElements DisplayName="Vendor App" />
                  <Extensions>
                    <desktop:Extension Category="windows.startupTask" {extensionExecutable}>
                      <desktop:StartupTask TaskId="VendorStartup" Enabled="true" />
                    </desktop:Extension>
                  </Extensions>
                </Application>
              </Applications>
            </Package>
            """;

        File.WriteAllText(manifest, Manifest("""Executable="VFS\ProgramFilesX64\Vendor\tray.exe" """));
        // When the extension has its own Executable, that path comes back together with the TaskId
        // and the application's DisplayName.
        Assert.Equal(("VendorStartup", @"VFS\ProgramFilesX64\Vendor\tray.exe", "Vendor App"), SystemScannerService.ReadStartupTaskFromManifest(manifest));

        File.WriteAllText(manifest, Manifest(""));
        // Without the attribute, the Application's own Executable is returned instead.
        Assert.Equal(@"VFS\ProgramFilesX64\Vendor\app.exe", SystemScannerService.ReadStartupTaskFromManifest(manifest).ExePath);
    }
}
