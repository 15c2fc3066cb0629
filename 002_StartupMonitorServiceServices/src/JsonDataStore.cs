using System.Runtime.CompilerServices;
using System.Text.Json;
using StartupMonitor.Shared.Models;
using StartupMonitor.Shared.Models.Snapshot;

namespace StartupMonitor.Service.Services;

/// <summary>
/// The service's single store: startup-monitor.json beside the exe (entries, blacklist, removed
/// entries, history, settings) plus snapshots.json in the same folder. Every member is safe to
/// call from several threads. Load hands out a private copy; Save merges the changes made to that
/// copy since it was loaded into what is stored now (ConfigurationMerge), so concurrent edits of
/// other parts are kept.
/// </summary>
public sealed class JsonDataStore
{
    private const string SnapshotsFileName = "snapshots.json";

    /// <summary>
    /// The naming policy writes "Id" as the lowercase "id" that ConfigurationMerge matches array
    /// items by (entries, blacklist, removed); other names stay as declared, and JsonPropertyName
    /// attributes (AppConfig, AppSettings, HistoryEntry) keep their own names.
    /// </summary>
    private static readonly JsonSerializerOptions Options = new()
    {
        WriteIndented = true,
        PropertyNameCaseInsensitive = true,
        PropertyNamingPolicy = new MergeKeyNamingPolicy()
    };

    private sealed class MergeKeyNamingPolicy : JsonNamingPolicy
    {
        public override string ConvertName(string name) => name == "Id" ? "id" : name;
    }

    private readonly string _configPath;
    private readonly string _snapshotsPath;
    private readonly Action<string, Exception?> _warn;
    private readonly object _sync = new();
    private readonly object _snapshotSync = new();

    /// <summary>
    /// Each copy handed out by Load remembers the serialized state it started from, so Save can
    /// tell the caller's changes from everybody else's.
    /// </summary>
    private readonly ConditionalWeakTable<AppConfig, byte[]> _baselines = new();

    private AppConfig _config;
    private byte[] _json;
    private long _revision;

    public JsonDataStore(string configPath, Action<string, Exception?> warn)
    {
        _configPath = Path.GetFullPath(configPath);
        _warn = warn;
        BaseDirectory = Path.GetDirectoryName(_configPath) ?? AppContext.BaseDirectory;
        _snapshotsPath = Path.Combine(BaseDirectory, SnapshotsFileName);
        _config = ReadConfigFile();
        _json = JsonSerializer.SerializeToUtf8Bytes(_config, Options);
    }

    /// <summary>Folder of the config file; the other services keep their own files here.</summary>
    public string BaseDirectory { get; }

    /// <summary>Moves on every stored change, so readers can cache until it differs.</summary>
    public long Revision => Interlocked.Read(ref _revision);

    // ── Whole configuration ──

    public AppConfig Load()
    {
        lock (_sync)
        {
            var copy = Deserialize<AppConfig>(_json);
            _baselines.AddOrUpdate(copy, _json);
            return copy;
        }
    }

    public void Save(AppConfig config)
    {
        ArgumentNullException.ThrowIfNull(config);
        lock (_sync)
        {
            if (_baselines.TryGetValue(config, out var baseline) && !ReferenceEquals(baseline, _json))
            {
                // Something else changed the store since this copy was loaded: only the caller's
                // own changes are applied on top of the current state.
                _config = ConfigurationMerge.Merge(Deserialize<AppConfig>(baseline), config, _config, Options);
            }
            else
            {
                _config = Copy(config);
            }
            Normalize(_config);
            Persist();
            // A later Save of the same copy then carries only what was changed after this one.
            _baselines.AddOrUpdate(config, JsonSerializer.SerializeToUtf8Bytes(config, Options));
        }
    }

    public AppSettings GetSettings()
    {
        lock (_sync) return _config.Settings.Clone();
    }

    // ── Entries ──

    /// <summary>
    /// Returns false when an entry with this id is already stored. Unless skipBroadcast is set,
    /// the pipe's entries revision moves so clients fetch the list again.
    /// </summary>
    public bool AddEntry(StartupEntry entry, bool skipBroadcast)
    {
        lock (_sync)
        {
            if (_config.Entries.Any(e => e.Id == entry.Id)) return false;
            _config.Entries.Add(Copy(entry));
            Persist();
        }
        if (!skipBroadcast) Pipe.PipeServer.NotifyExternalEntriesChanged();
        return true;
    }

    /// <summary>Replaces the stored entry with the same id; an entry no longer stored stays gone.</summary>
    public void UpdateEntry(StartupEntry entry)
    {
        lock (_sync)
        {
            var index = _config.Entries.FindIndex(e => e.Id == entry.Id);
            if (index < 0) return;
            _config.Entries[index] = Copy(entry);
            Persist();
        }
    }

    public void RemoveEntry(string id)
    {
        lock (_sync)
        {
            if (_config.Entries.RemoveAll(e => e.Id == id) > 0) Persist();
        }
    }

    public StartupEntry? FindEntry(Func<StartupEntry, bool> predicate)
    {
        lock (_sync)
        {
            var found = _config.Entries.FirstOrDefault(predicate);
            return found == null ? null : Copy(found);
        }
    }

    public bool EntryExists(string id)
    {
        lock (_sync) return _config.Entries.Any(e => e.Id == id);
    }

    /// <summary>
    /// Keeps the first of entries that share an id, or a location, detail and name that differ
    /// only in letter case (the same autostart point reported twice).
    /// </summary>
    public void DeduplicateEntries()
    {
        lock (_sync)
        {
            var seenIds = new HashSet<string>(StringComparer.Ordinal);
            var seenKeys = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            var removed = _config.Entries.RemoveAll(e =>
                !seenIds.Add(e.Id ?? "") | !seenKeys.Add($"{(int)e.Location}\0{e.LocationDetail}\0{e.Name}"));
            if (removed > 0) Persist();
        }
    }

    /// <summary>
    /// Writes only the reputation fields (hash and Kaspersky verdict) of the given entries onto the
    /// stored ones, so a long scan does not overwrite other changes made meanwhile.
    /// </summary>
    public void UpdateEntryReputations(IEnumerable<StartupEntry> entries)
    {
        lock (_sync)
        {
            var changed = false;
            foreach (var entry in entries)
            {
                var stored = _config.Entries.FirstOrDefault(e => e.Id == entry.Id);
                if (stored == null) continue;
                if (!string.IsNullOrEmpty(entry.SHA256)) stored.SHA256 = entry.SHA256;
                stored.KasperskyZone = entry.KasperskyZone;
                stored.KasperskyDetection = entry.KasperskyDetection;
                stored.KasperskyFileStatus = entry.KasperskyFileStatus;
                changed = true;
            }
            if (changed) Persist();
        }
    }

    // ── History and blacklist ──

    /// <summary>Also drops records older than the history_days setting.</summary>
    public void AddHistory(HistoryEntry entry)
    {
        lock (_sync)
        {
            _config.History.Add(entry.Clone());
            var days = _config.Settings.HistoryDays;
            if (days > 0)
            {
                var cutoff = DateTime.UtcNow.AddDays(-days);
                _config.History.RemoveAll(h => h.Timestamp.ToUniversalTime() < cutoff);
            }
            Persist();
        }
    }

    public BlacklistRule? FindBlacklistRule(Func<BlacklistRule, bool> predicate)
    {
        lock (_sync) return _config.Blacklist.FirstOrDefault(predicate)?.Clone();
    }

    // ── Removed entries (restorable backups) ──

    /// <summary>Adds the record, or replaces the stored one with the same id.</summary>
    public void AddRemovedEntry(RemovedEntry removed)
    {
        lock (_sync)
        {
            var index = _config.RemovedEntries.FindIndex(r => r.Id == removed.Id);
            if (index >= 0) _config.RemovedEntries[index] = Copy(removed);
            else _config.RemovedEntries.Add(Copy(removed));
            Persist();
        }
    }

    public List<RemovedEntry> GetRemovedEntries()
    {
        lock (_sync) return _config.RemovedEntries.Select(Copy).ToList();
    }

    public RemovedEntry? GetRemovedEntryByOriginalId(string originalId)
    {
        lock (_sync)
        {
            var found = _config.RemovedEntries.FirstOrDefault(r => r.OriginalEntryId == originalId);
            return found == null ? null : Copy(found);
        }
    }

    public void RemoveRemovedEntryByOriginalId(string originalId)
    {
        lock (_sync)
        {
            if (_config.RemovedEntries.RemoveAll(r => r.OriginalEntryId == originalId) > 0) Persist();
        }
    }

    public int RemoveRemovedEntriesByReason(string reason)
    {
        lock (_sync)
        {
            var count = _config.RemovedEntries.RemoveAll(r => string.Equals(r.RemovalReason, reason, StringComparison.OrdinalIgnoreCase));
            if (count > 0) Persist();
            return count;
        }
    }

    // ── Snapshots (snapshots.json) ──

    public void SaveSnapshot(BaselineSnapshot snapshot)
    {
        lock (_snapshotSync)
        {
            var all = ReadSnapshots();
            all.RemoveAll(s => s.Id == snapshot.Id);
            all.Add(snapshot);
            WriteSnapshots(all);
        }
    }

    public List<BaselineSnapshot> GetSnapshots()
    {
        lock (_snapshotSync) return ReadSnapshots();
    }

    public BaselineSnapshot? GetSnapshot(string id)
    {
        lock (_snapshotSync) return ReadSnapshots().FirstOrDefault(s => s.Id == id);
    }

    public bool DeleteSnapshot(string id)
    {
        lock (_snapshotSync)
        {
            var all = ReadSnapshots();
            if (all.RemoveAll(s => s.Id == id) == 0) return false;
            WriteSnapshots(all);
            return true;
        }
    }

    // ── File I/O ──

    private AppConfig ReadConfigFile()
    {
        if (!File.Exists(_configPath)) return Normalize(new AppConfig());
        try
        {
            var config = JsonSerializer.Deserialize<AppConfig>(File.ReadAllBytes(_configPath), Options);
            if (config != null) return Normalize(config);
            _warn($"Файл конфигурации пуст: {_configPath}", null);
        }
        catch (Exception ex)
        {
            // The unreadable file is kept aside, so the first save does not destroy it.
            var corruptPath = $"{_configPath}.corrupt-{DateTime.Now:yyyyMMdd-HHmmss}";
            try { File.Copy(_configPath, corruptPath, overwrite: true); } catch { }
            _warn($"Файл конфигурации повреждён, используется конфигурация по умолчанию (копия: {corruptPath})", ex);
        }
        return Normalize(new AppConfig());
    }

    /// <summary>Fills lists a hand-edited file set to null.</summary>
    private static AppConfig Normalize(AppConfig config)
    {
        config.Entries ??= new();
        config.Blacklist ??= new();
        config.RemovedEntries ??= new();
        config.History ??= new();
        config.Settings ??= new();
        return config;
    }

    /// <summary>
    /// Called under _sync after every change: refreshes the serialized state, moves the revision
    /// and writes the file.
    /// </summary>
    private void Persist()
    {
        _json = JsonSerializer.SerializeToUtf8Bytes(_config, Options);
        Interlocked.Increment(ref _revision);
        WriteFile(_configPath, _json, "Не удалось записать файл конфигурации");
    }

    private List<BaselineSnapshot> ReadSnapshots()
    {
        if (!File.Exists(_snapshotsPath)) return new();
        try
        {
            return JsonSerializer.Deserialize<List<BaselineSnapshot>>(File.ReadAllBytes(_snapshotsPath), Options) ?? new();
        }
        catch (Exception ex)
        {
            _warn($"Файл снимков повреждён: {_snapshotsPath}", ex);
            return new();
        }
    }

    private void WriteSnapshots(List<BaselineSnapshot> snapshots) =>
        WriteFile(_snapshotsPath, JsonSerializer.SerializeToUtf8Bytes(snapshots, Options), "Не удалось записать файл снимков");

    /// <summary>Writes through a temporary file so a crash never leaves half a file.</summary>
    private void WriteFile(string path, byte[] bytes, string failure)
    {
        try
        {
            Directory.CreateDirectory(BaseDirectory);
            var tempPath = path + ".tmp";
            File.WriteAllBytes(tempPath, bytes);
            File.Move(tempPath, path, overwrite: true);
        }
        catch (Exception ex)
        {
            _warn($"{failure} {path}", ex);
        }
    }

    private static T Deserialize<T>(byte[] json) => JsonSerializer.Deserialize<T>(json, Options)!;

    private static T Copy<T>(T value) => Deserialize<T>(JsonSerializer.SerializeToUtf8Bytes(value, Options));
}
