/*
 * Partial view model behind the startup-entry list: it filters, sorts and persists view settings,
 * and overlays snapshot diffs on the entries. Most paths end in ApplyFilter, which copies
 * _allEntries under _entriesLock and rebuilds FilteredEntries from snapshot-comparison state,
 * CurrentFilter and SearchText. Entry commands send a request through _pipeClient, patch the local
 * entry's status, then call RefreshStats and ApplyFilter. Two background pollers fill in rating
 * and zone data and refilter when something changes. Settings go to one JSON file at
 * FilterConfigPath, read and rewritten under _settingsLock.
 */
using System.Collections.ObjectModel;
using System.IO;
using System.Text.Json;
using CommunityToolkit.Mvvm.ComponentModel;
using StartupMonitor.Shared;
using StartupMonitor.Shared.Helpers;
using StartupMonitor.Shared.Models;
using StartupMonitor.UI.Services;
using StartupMonitor.Shared.Diagnostics;
using StartupMonitor.Shared.Models.Snapshot;
using System.Linq;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.Input;
using System.Windows;
namespace StartupMonitor.UI.ViewModels;

public partial class MainViewModel : ObservableObject, IDisposable
{
    /// <summary>
    /// Raised after ComputerInfo is refreshed, so a subscriber opening the view reads current data.
    /// </summary>
    public event Action OpenSystemInfoRequested;
    [RelayCommand]
    public void OpenSystemInfo()
    {
        // Collected before the event fires because the handler reads ComputerInfo.
        ComputerInfo = SystemComputerInfo.Collect();
        OpenSystemInfoRequested?.Invoke();
    }
    public event Action OpenSnapshotsRequested;
    [RelayCommand]
    public void OpenSnapshots()
    {
        OpenSnapshotsRequested?.Invoke();
    }
    /// <summary>
    /// A null list counts as 0. Any exception is swallowed and leaves SavedSnapshotsCount at its
    /// previous value.
    /// </summary>
    public async Task RefreshSavedSnapshotsCountAsync()
    {
        try
        {
            List<BaselineSnapshot> snapshots = await _pipeClient.GetSnapshotsAsync();
            SavedSnapshotsCount = snapshots?.Count ?? 0;
        }
        catch
        {
        }
    }
    /// <summary>
    /// Undoes ApplySnapshotComparison: it clears the diff state and every entry's badge fields,
    /// then refilters so the list goes back to CurrentFilter and SearchText.
    /// </summary>
    [RelayCommand]
    public void ResetSnapshotComparison()
    {
        IsSnapshotComparisonActive = false;
        ActiveSnapshotName = null;
        ActiveSnapshotComparisonText = null;
        SnapshotAddedEntryIds.Clear();
        SnapshotModifiedEntrySummaries.Clear();
        foreach (StartupEntry item in _allEntries)
        {
            item.SnapshotDiffBadge = null;
            item.SnapshotDiffColor = null;
            item.SnapshotDiffTooltip = null;
        }
        ApplyFilter();
    }
    /// <summary>
    /// Marks each entry as added, modified or unchanged from diff, then refilters. While
    /// IsSnapshotComparisonActive is true, ApplyFilter shows only added or modified entries.
    /// </summary>
    public void ApplySnapshotComparison(SnapshotComparisonResult diff)
    {
        ArgumentNullException.ThrowIfNull(diff, "diff");
        IsSnapshotComparisonActive = true;
        ActiveSnapshotName = diff.SnapshotName;
        ActiveSnapshotComparisonText = LocalizationService.Instance.GetSnapshotActiveComparison(diff.SnapshotName, diff.AddedEntries.Count, diff.ModifiedEntries.Count);
        SnapshotAddedEntryIds.Clear();
        foreach (StartupEntry added in diff.AddedEntries)
        {
            SnapshotAddedEntryIds.Add(added.Id);
        }
        SnapshotModifiedEntrySummaries.Clear();
        foreach (SnapshotModifiedEntryItem modified in diff.ModifiedEntries)
        {
            // The indexer assignment means a repeated Id keeps the last summary instead of
            // throwing.
            SnapshotModifiedEntrySummaries[modified.CurrentEntry.Id] = modified.Summary;
        }
        foreach (StartupEntry entry in _allEntries)
        {
            // The added check runs first, so an Id present in both lists gets the "new" badge.
            if (SnapshotAddedEntryIds.Contains(entry.Id))
            {
                entry.SnapshotDiffBadge = LocalizationService.Instance.SnapshotBadgeNew;
                entry.SnapshotDiffColor = "#10B981";
                entry.SnapshotDiffTooltip = LocalizationService.Instance["SnapshotNewTooltip"];
                continue;
            }
            if (SnapshotModifiedEntrySummaries.TryGetValue(entry.Id, out string summary))
            {
                entry.SnapshotDiffBadge = LocalizationService.Instance.SnapshotBadgeModified;
                entry.SnapshotDiffColor = "#3B82F6";
                entry.SnapshotDiffTooltip = string.Format(LocalizationService.Instance["SnapshotModifiedTooltip"], summary);
                continue;
            }
            // Entries in neither set are cleared, so badges left from an earlier comparison do not
            // survive.
            entry.SnapshotDiffBadge = null;
            entry.SnapshotDiffColor = null;
            entry.SnapshotDiffTooltip = null;
        }
        ApplyFilter();
    }
    /// <summary>
    /// Only FilePath rules take part, compared case-insensitively. Matching entries become Blocked
    /// with FromBlacklist set. Nothing is unblocked here, and stats and the filtered list are not
    /// refreshed.
    /// </summary>
    private void ApplyBlacklistToEntries(List<BlacklistRule> rules)
    {
        // OrdinalIgnoreCase makes "C:\App.exe" and "c:\app.exe" the same path.
        HashSet<string> blockedPaths = rules.Where(r => r.MatchType == BlacklistMatchType.FilePath).Select(r => r.Value).ToHashSet(StringComparer.OrdinalIgnoreCase);
        StartupEntry[] entries;
        lock (_entriesLock)
        {
            entries = _allEntries.ToArray();
        }
        foreach (StartupEntry entry in entries)
        {
            if (!string.IsNullOrEmpty(entry.FilePath) && blockedPaths.Contains(entry.FilePath))
            {
                entry.Status = EntryStatus.Blocked;
                entry.FromBlacklist = true;
            }
        }
    }
    /// <summary>
    /// Returns true at the first difference between incoming entries or rules and the current
    /// state. The rules are compared by count only. The entries are compared by Id and a fixed set
    /// of fields.
    /// </summary>
    private bool HasChanges(List<StartupEntry> entries, List<BlacklistRule> rules)
    {
        StartupEntry[] currentEntries;
        using (ExecutionProfiler.Measure("UI.Main.HasChanges"))
        {
            lock (_entriesLock)
            {
                currentEntries = _allEntries.ToArray();
            }
            if (entries.Count != currentEntries.Length)
            {
                return true;
            }
            if (rules.Count != Blacklist.Count)
            {
                return true;
            }
            // ToDictionary throws ArgumentException if two current entries share an Id.
            Dictionary<string, StartupEntry> current = currentEntries.ToDictionary(e => e.Id);
            foreach (StartupEntry item in entries)
            {
                if (!current.TryGetValue(item.Id, out StartupEntry existing))
                {
                    return true;
                }
                if (existing.FilePath != item.FilePath)
                {
                    return true;
                }
                if (existing.Status != item.Status)
                {
                    return true;
                }
                if (existing.AiRating != item.AiRating)
                {
                    return true;
                }
                if (existing.KasperskyZone != item.KasperskyZone)
                {
                    return true;
                }
                // The null-conditional compare treats null ThreatInfo on both sides as equal. Null
                // against a ThreatInfo with HasThreat false still counts as a change, because null
                // != false.
                if (existing.ThreatInfo?.ThreatLevel != item.ThreatInfo?.ThreatLevel)
                {
                    return true;
                }
                if (existing.ThreatInfo?.HasThreat != item.ThreatInfo?.HasThreat)
                {
                    return true;
                }
                if (existing.ThreatInfo?.BadgeText != item.ThreatInfo?.BadgeText)
                {
                    return true;
                }
            }
            return false;
        }
    }
    private void RefreshStats()
    {
        using (ExecutionProfiler.Measure("UI.Main.RefreshStats"))
        {
            StartupEntry[] source;
            lock (_entriesLock)
            {
                source = _allEntries.ToArray();
            }
            // All three counts come from the same copied array, so they agree even if _allEntries
            // changes meanwhile.
            TotalCount = source.Length;
            EnabledCount = source.Count(e => e.Status == EntryStatus.Enabled);
            BlockedCount = source.Count(e => e.Status == EntryStatus.Blocked);
        }
    }

    private void ApplyFilter()
    {
        using (ExecutionProfiler.Measure("UI.Main.ApplyFilter"))
        {
            // Copying under the lock lets the LINQ filtering run without holding _entriesLock.
            StartupEntry[] source;
            lock (_entriesLock)
            {
                source = _allEntries.ToArray();
            }
            IEnumerable<StartupEntry> query = source.AsEnumerable();
            // An active snapshot comparison replaces the location filter entirely, but the search
            // text still applies below.
            if (IsSnapshotComparisonActive)
            {
                query = query.Where(e => SnapshotAddedEntryIds.Contains(e.Id) || SnapshotModifiedEntrySummaries.ContainsKey(e.Id));
            }
            else
            {
                // "all", or any unknown key, matches none of these branches and keeps every
                // location.
                if (CurrentFilter == "registry")
                {
                    query = query.Where(e => e.Location is EntryLocation.HklmRun or EntryLocation.HklmRunOnce or EntryLocation.HkcuRun or EntryLocation.HkcuRunOnce);
                }
                else if (CurrentFilter == "folder")
                {
                    query = query.Where(e => e.Location == EntryLocation.StartupFolder);
                }
                else if (CurrentFilter == "services")
                {
                    query = query.Where(e => e.Location == EntryLocation.WindowsService);
                }
                else if (CurrentFilter == "tasks")
                {
                    query = query.Where(e => e.Location == EntryLocation.ScheduledTask);
                }
                if (CurrentFilter == "other")
                {
                    // "other" is the complement of the registry, folder, services and tasks sets,
                    // so every entry falls into exactly one of those five filters.
                    query = query.Where(e => e.Location is not (EntryLocation.HklmRun or EntryLocation.HklmRunOnce or EntryLocation.HkcuRun or EntryLocation.HkcuRunOnce or EntryLocation.StartupFolder or EntryLocation.WindowsService or EntryLocation.ScheduledTask));
                }
                if (CurrentFilter == "recent")
                {
                    // The cutoff is taken from UtcNow, so DetectedAt must be in UTC for the
                    // 24-hour window to be correct.
                    query = query.Where(e => e.DetectedAt >= DateTime.UtcNow.AddHours(-24));
                }
            }
            if (!string.IsNullOrWhiteSpace(SearchText))
            {
                // Matching is case-insensitive anyway; trimming means " foo " searches for "foo".
                string q = SearchText.Trim().ToLowerInvariant();
                query = query.Where(e => e.Name.Contains(q, StringComparison.OrdinalIgnoreCase) || e.FilePath.Contains(q, StringComparison.OrdinalIgnoreCase) || e.Publisher.Contains(q, StringComparison.OrdinalIgnoreCase));
            }
            List<StartupEntry> filtered = query.ToList();
            // A new collection is assigned instead of mutating the old one. Off the UI thread the
            // assignment is marshalled with a blocking Invoke. With no Application, as outside
            // WPF, it is assigned directly.
            if (Application.Current?.Dispatcher != null && !Application.Current.Dispatcher.CheckAccess())
            {
                Application.Current.Dispatcher.Invoke(() =>
                {
                    FilteredEntries = new ObservableCollection<StartupEntry>(filtered);
                });
                return;
            }
            FilteredEntries = new ObservableCollection<StartupEntry>(filtered);
        }
    }

    /// <summary>
    /// Starts the service first, then opens the pipe. Any failure from either step is swallowed.
    /// </summary>
    [RelayCommand]
    private async Task ConnectAsync()
    {
        try
        {
            await ServiceManager.EnsureServiceRunningAsync(60000);
            await _pipeClient.ConnectAsync();
        }
        catch (Exception)
        {
        }
    }

    /// <summary>
    /// Polls the service for ratings until every entry has one, for at most 36 rounds spaced 5
    /// seconds apart. That is about 175 seconds of waiting. Example with 10 entries: rounds giving
    /// 4, 4, then 10 loaded refilter on the first and third rounds only, and stop after the third.
    /// </summary>
    private async Task LoadRatingsAsync(List<StartupEntry> entries, CancellationToken ct)
    {
        if (!AiEnabled)
        {
            return;
        }

        try
        {
            int totalEntries = entries.Count;
            int lastLoadedCount = -1;
            for (int attempt = 0; attempt < 36 && !ct.IsCancellationRequested; attempt++)
            {
                Dictionary<string, StartupRating> ratings = await _pipeClient.GetRatingsAsync();
                int loadedCount = 0;
                foreach (StartupEntry item in entries)
                {
                    if (ratings.TryGetValue(item.Id, out StartupRating rating))
                    {
                        item.AiCategory = rating.Category;
                        item.AiRisk = rating.Risk;
                        item.AiRecommendation = rating.Recommendation;
                        item.AiRating = rating.Score;
                        loadedCount++;
                    }
                }
                // Refiltering only when the count moves avoids rebuilding FilteredEntries on every
                // unchanged poll.
                if (loadedCount != lastLoadedCount)
                {
                    App.Log($"LoadRatingsAsync: {loadedCount}/{totalEntries} рейтингов загружено");
                    lastLoadedCount = loadedCount;
                    ApplyFilter();
                }

                if (loadedCount >= totalEntries)
                {
                    break;
                }
                // Cancellation during the delay throws OperationCanceledException, which the catch
                // below absorbs.
                await Task.Delay(5000, ct);
            }
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception)
        {
        }
    }

    /// <summary>
    /// Re-fetches all entries up to 12 times, with the 5-second delay placed before each fetch. It
    /// copies the three zone-related fields onto matching entries whose zone changed, and stops
    /// once every entry has a non-empty zone.
    /// </summary>
    private async Task LoadHashDataAsync(List<StartupEntry> entries, CancellationToken ct)
    {
        try
        {
            int attempts = 0;
            while (attempts < 12 && !ct.IsCancellationRequested)
            {
                await Task.Delay(5000, ct);
                List<StartupEntry> updated = await _pipeClient.GetAllEntriesAsync();
                bool anyChanged = false;

                foreach (StartupEntry item in updated)
                {
                    // This is a linear Find per fetched item, so each poll costs fetched count
                    // times local count.
                    StartupEntry entry = entries.Find(e => e.Id == item.Id);
                    // Only a zone change triggers the copy, so detection or status updates alone
                    // under an unchanged zone are not applied.
                    if (entry != null && entry.KasperskyZone != item.KasperskyZone)
                    {
                        entry.KasperskyZone = item.KasperskyZone;
                        entry.KasperskyDetection = item.KasperskyDetection;
                        entry.KasperskyFileStatus = item.KasperskyFileStatus;
                        anyChanged = true;
                    }
                }

                if (anyChanged)
                {
                    App.Log("LoadHashData: обновлены хеш-данные для записей");
                    ApplyFilter();
                }

                if (entries.All(e => !string.IsNullOrEmpty(e.KasperskyZone)))
                {
                    break;
                }
                attempts++;
            }
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception)
        {
        }
    }

    /// <summary>
    /// Each sort command only passes its column key to SortBy.
    /// </summary>
    [RelayCommand]
    private void SortByName()
    {
        SortBy("name");
    }

    [RelayCommand]
    private void SortByDate()
    {
        SortBy("date");
    }

    [RelayCommand]
    private void SortByPublisher()
    {
        SortBy("publisher");
    }

    [RelayCommand]
    private void SortByImpact()
    {
        SortBy("impact");
    }

    [RelayCommand]
    private void SortByStatus()
    {
        SortBy("status");
    }

    [RelayCommand]
    private void SortByRating()
    {
        SortBy("rating");
    }

    [RelayCommand]
    private void SortByKaspersky()
    {
        SortBy("kaspersky");
    }

    /// <summary>
    /// Updates CurrentFilter and persists the key, so LoadFilter restores it next time.
    /// </summary>
    private void SetFilter(string filter)
    {
        CurrentFilter = filter;
        SaveFilter(filter);
    }
    /// <summary>
    /// Ranks locations 1 to 3. Any location not listed gets 1.
    /// </summary>
    private static int ImpactSeverity(EntryLocation loc)
    {
        return loc switch
        {
            EntryLocation.WindowsService => 2,
            EntryLocation.ScheduledTask => 2,
            EntryLocation.UserShellStartup => 2,
            EntryLocation.NetworkSpoolerDll => 2,
            EntryLocation.TerminalServicesDll => 2,
            EntryLocation.Ifeo => 3,
            EntryLocation.BootExecute => 3,
            EntryLocation.DriverFilter => 3,
            EntryLocation.WinlogonShell => 3,
            EntryLocation.AppInitDlls => 3,
            _ => 1,
        };
    }
    /// <summary>
    /// Ranks zone strings from "Red" = 3 down to "Green" = 0. Any other value, null included, gives
    /// -1, below every known zone.
    /// </summary>
    private static int CirclSeverity(string zone)
    {
        return zone switch
        {
            "Red" => 3,
            "Yellow" => 2,
            "Grey" => 1,
            "Green" => 0,
            _ => -1,
        };
    }

    [RelayCommand]
    private void FilterAll()
    {
        SetFilter("all");
    }

    [RelayCommand]
    private void FilterRegistry()
    {
        SetFilter("registry");
    }

    [RelayCommand]
    private void FilterFolder()
    {
        SetFilter("folder");
    }

    [RelayCommand]
    private void FilterServices()
    {
        SetFilter("services");
    }

    [RelayCommand]
    private void FilterTasks()
    {
        SetFilter("tasks");
    }

    [RelayCommand]
    private void FilterRecent()
    {
        SetFilter("recent");
    }

    [RelayCommand]
    private void FilterOther()
    {
        SetFilter("other");
    }

    private static string LoadFilter()
    {
        return LoadSetting("filter", "all");
    }

    private static void SaveFilter(string filter)
    {
        SaveSetting("filter", filter);
    }

    /// <summary>
    /// Missing settings fall back to "name" ascending. The string overload returns "" for a JSON
    /// null, which the ?? here does not replace.
    /// </summary>
    private void LoadSort()
    {
        _sortColumn = (LoadSetting<string>("sortColumn") ?? "name");
        _sortAscending = LoadSetting("sortAscending", true);
    }

    private void SaveSort()
    {
        try
        {
            // Reads the settings file once, updates both sort keys, then writes once.
            string path = FilterConfigPath;
            string json = File.Exists(path) ? File.ReadAllText(path) : "{}";
            Dictionary<string, object> settings = JsonSerializer.Deserialize<Dictionary<string, object>>(json) ?? new Dictionary<string, object>();
            settings["sortColumn"] = _sortColumn;
            settings["sortAscending"] = _sortAscending;
            File.WriteAllText(path, JsonSerializer.Serialize(settings));
        }
        catch { }
    }

    /// <summary>
    /// A key that is missing, of the wrong JSON kind, or of an unsupported T gives defaultValue.
    /// Read or parse failures are swallowed the same way. For a string T, GetString throws on a
    /// non-string value, and the catch turns that into the default.
    /// </summary>
    internal static T LoadSetting<T>(string key, T defaultValue)
    {
        lock (_settingsLock)
        {
            try
            {
                string path = FilterConfigPath;
                if (File.Exists(path))
                {
                    string json = File.ReadAllText(path).Trim();
                    if (JsonDocument.Parse(json).RootElement.TryGetProperty(key, out JsonElement value))
                    {
                        if (typeof(T) == typeof(bool) && value.ValueKind == JsonValueKind.True)
                            return (T)(object)true;
                        if (typeof(T) == typeof(bool) && value.ValueKind == JsonValueKind.False)
                            return (T)(object)false;
                        if (typeof(T) == typeof(int) && value.TryGetInt32(out int intValue))
                            return (T)(object)intValue;
                        if (typeof(T) == typeof(double) && value.TryGetDouble(out double doubleValue))
                            return (T)(object)doubleValue;
                        if (typeof(T) == typeof(string))
                            return (T)(object)(value.GetString() ?? (object)defaultValue);
                    }
                }
            }
            catch { }
            return defaultValue;
        }
    }

    /// <summary>
    /// Only string is supported. A missing key or any error gives null, and a JSON null value gives
    /// "".
    /// </summary>
    internal static T LoadSetting<T>(string key) where T : class
    {
        lock (_settingsLock)
        {
            try
            {
                string path = FilterConfigPath;
                if (File.Exists(path))
                {
                    string json = File.ReadAllText(path).Trim();
                    if (JsonDocument.Parse(json).RootElement.TryGetProperty(key, out JsonElement value))
                    {
                        if (typeof(T) == typeof(string))
                            return (T)(object)(value.GetString() ?? "");
                    }
                }
            }
            catch { }
            return default(T);
        }
    }

    /// <summary>
    /// Read-modify-write of the whole file under _settingsLock, so concurrent saves of different
    /// keys don't drop each other. Values that are already present deserialize as JsonElement and
    /// are written back unchanged. Any failure silently leaves the setting unsaved.
    /// </summary>
    internal static void SaveSetting(string key, object value)
    {
        lock (_settingsLock)
        {
            try
            {
                string path = FilterConfigPath;
                string json = File.Exists(path) ? File.ReadAllText(path) : "{}";
                Dictionary<string, object> settings = JsonSerializer.Deserialize<Dictionary<string, object>>(json) ?? new Dictionary<string, object>();
                settings[key] = value;
                string serialized = JsonSerializer.Serialize(settings);
                // Atomic write via temp file so a partial write on crash or power loss
                // cannot corrupt the settings file.
                string tmp = path + ".tmp";
                File.WriteAllText(tmp, serialized);
                File.Move(tmp, path, overwrite: true);
            }
            catch { }
        }
    }

    /// <summary>
    /// The local status becomes Override, not a plain disabled state. An exception from the pipe
    /// call propagates and skips the local update.
    /// </summary>
    [RelayCommand]
    private async Task DisableEntryAsync(string entryId)
    {
        await _pipeClient.DisableEntryAsync(entryId);
        StartupEntry entry = _allEntries.FirstOrDefault(e => e.Id == entryId);
        if (entry != null)
        {
            entry.Status = EntryStatus.Override;
        }
        RefreshStats();
        ApplyFilter();
    }

    [RelayCommand]
    private async Task EnableEntryAsync(string entryId)
    {
        await _pipeClient.EnableEntryAsync(entryId);
        StartupEntry entry = _allEntries.FirstOrDefault(e => e.Id == entryId);
        if (entry != null)
        {
            entry.Status = EntryStatus.Enabled;
        }
        RefreshStats();
        ApplyFilter();
    }

    /// <summary>
    /// The branch order decides the action. Blocked is unblocked and DelayedStartup is cancelled.
    /// Enabled and Warning are disabled. Every other status, such as Override, goes to
    /// EnableEntryAsync.
    /// </summary>
    [RelayCommand]
    private async Task ToggleEntryAsync(string entryId)
    {
        StartupEntry entry = _allEntries.FirstOrDefault(e => e.Id == entryId);
        if (entry == null)
        {
            return;
        }
        if (entry.Status == EntryStatus.Blocked)
        {
            await UnblockEntryAsync(entry);
        }
        else if (entry.Status == EntryStatus.DelayedStartup)
        {
            await CancelDelayedEntryAsync(entryId);
        }
        else if (entry.Status is EntryStatus.Enabled or EntryStatus.Warning)
        {
            // Every running entry is disabled, a Warning one too. Only an explicit false from the
            // handler cancels. With no handler subscribed, the result is null, not false, and the
            // disable goes ahead.
            if (SystemProtectionHelper.IsProtectedSystemEntry(entry) && SystemDangerConfirmationRequested?.Invoke(entry, "Disable") == false)
            {
                return;
            }
            await DisableEntryAsync(entryId);
        }
        else
        {
            await EnableEntryAsync(entryId);
        }
    }

    /// <summary>
    /// The argument is "id" or "id|seconds". Example: "abc|45" gives id "abc" with 45 seconds.
    /// "abc|x" and "abc" both give 30 seconds. Parts after the second '|' are ignored.
    /// </summary>
    [RelayCommand]
    public async Task SetDelayedEntryAsync(string entryIdWithDelay)
    {
        string entryId = entryIdWithDelay;
        int delay = 30;
        if (entryIdWithDelay.Contains('|'))
        {
            string[] parts = entryIdWithDelay.Split('|');
            entryId = parts[0];
            if (parts.Length > 1 && int.TryParse(parts[1], out int seconds))
                delay = seconds;
        }
        var (success, message) = await _pipeClient.SetDelayedEntryAsync(entryId, delay);
        // The local entry changes only on success. A failure with a message is passed to
        // NotificationRequested with the entry id.
        if (success)
        {
            StartupEntry entry = _allEntries.FirstOrDefault(e => e.Id == entryId);
            if (entry != null)
            {
                entry.Status = EntryStatus.DelayedStartup;
                entry.DelaySeconds = delay;
            }
            RefreshStats();
            ApplyFilter();
        }
        else if (!string.IsNullOrEmpty(message))
        {
            NotificationRequested?.Invoke(LocalizationService.Instance["NotifDelayedStartup"], message, entryId);
        }
    }
}
