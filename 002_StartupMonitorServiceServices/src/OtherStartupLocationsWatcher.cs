/*
 * Finds and watches less common Windows autostart locations in the registry, plus packaged-app
 * startup tasks, and feeds each hit into the shared entry store. As a hosted background service it
 * first runs one full scan of HKLM, the HKCU subset and the WindowsApps manifests, and marks the
 * initial-scan tracker done. It then arms a blocking registry change wait for each opened key. A
 * change signal restarts a two-second timer for that hive, and when the timer fires the whole hive
 * is rescanned under a single-slot gate shared by both hives. Every entry found goes through
 * ProcessEntry, which applies blacklist rules, stores the entry and, outside the initial scan,
 * announces new entries.
 */
using System.Runtime.InteropServices;
using Microsoft.Win32;
using StartupMonitor.Shared.Diagnostics;
using StartupMonitor.Shared.Helpers;
using StartupMonitor.Shared.Models;

namespace StartupMonitor.Service.Services;

public class OtherStartupLocationsWatcher : BackgroundService
{
    /// <summary>
    /// Each path is opened under HKLM, and under HKCU only when IsHkcuKey accepts it. The paired
    /// location tags every entry found beneath that path and selects the parsing rules in ScanKey.
    /// A row added here is both scanned and watched.
    /// </summary>
    private static readonly (string Path, EntryLocation Location)[] WatchKeys =
    [
        (@"SOFTWARE\Microsoft\Windows NT\CurrentVersion\Winlogon", EntryLocation.WinlogonShell),
        (@"SYSTEM\CurrentControlSet\Control\Session Manager", EntryLocation.BootExecute),
        (@"SOFTWARE\Microsoft\Windows NT\CurrentVersion\Windows", EntryLocation.AppInit),
        (@"SOFTWARE\Microsoft\Windows NT\CurrentVersion\Image File Execution Options", EntryLocation.IFEO),
        (@"SOFTWARE\Microsoft\Windows\CurrentVersion\Group Policy\Scripts\Startup", EntryLocation.GroupPolicyStartup),
        (@"SOFTWARE\Microsoft\Windows\CurrentVersion\Group Policy\Scripts\Logon", EntryLocation.GroupPolicyLogon),
        (@"SOFTWARE\Microsoft\Windows\CurrentVersion\Explorer\Browser Helper Objects", EntryLocation.BHO),
        (@"SOFTWARE\Microsoft\Windows\CurrentVersion\Explorer\ShellContextMenuHandlers", EntryLocation.ContextMenu),
        (@"SOFTWARE\Microsoft\Active Setup\Installed Components", EntryLocation.ActiveSetup)
    ];

    private readonly JsonDataStore _store;
    private readonly BlacklistManager _blacklist;
    private readonly NotificationService _notifications;
    private readonly Microsoft.Extensions.Logging.ILogger<OtherStartupLocationsWatcher> _logger;
    private readonly InitialScanTracker _tracker;
    private readonly MonitoringStateCoordinator _coordinator;
    /// <summary>
    /// Keys opened by StartWatching stay open so their handles remain valid for the notification
    /// loops; StopAsync disposes them.
    /// </summary>
    private readonly List<RegistryKey> _watchedKeys = new();
    /// <summary>
    /// Single slot shared by both hives' debounced scans, so at most one rescan runs at a time. A
    /// scan that finds the slot taken reschedules itself instead of waiting.
    /// </summary>
    private readonly SemaphoreSlim _scanGate = new(1, 1);
    /// <summary>
    /// Guards creation, rearming and disposal of the two debounce timers, which are touched from
    /// notification threads and from StopAsync.
    /// </summary>
    private readonly object _debounceLock = new();
    /// <summary>
    /// Created on the first change signal for the hive and then reused; each later signal pushes
    /// its due time back.
    /// </summary>
    private Timer? _debounceHklm;
    private Timer? _debounceHkcu;

    /// <summary>
    /// Combined in StartRegNotify into a single filter for the native wait.
    /// </summary>
    [Flags]
    private enum RegNotifyFilter
    {
        NAME = 0x00000001,
        VALUE = 0x00000002,
        SET_VALUE = 0x00000004
    }

    /// <summary>
    /// Called synchronously with no event handle, this Win32 function blocks the calling thread
    /// until a change occurs under the key. It returns zero on success and a Win32 error code
    /// otherwise.
    /// </summary>
    [DllImport("advapi32.dll", SetLastError = true)]
    private static extern int RegNotifyChangeKeyValue(
        SafeHandle hKey,
        [MarshalAs(UnmanagedType.Bool)] bool watchSubtree,
        RegNotifyFilter notifyFilter,
        IntPtr hEvent,
        [MarshalAs(UnmanagedType.Bool)] bool fAsynchronous);

    public OtherStartupLocationsWatcher(
        JsonDataStore store,
        BlacklistManager blacklist,
        NotificationService notifications,
        Microsoft.Extensions.Logging.ILogger<OtherStartupLocationsWatcher> logger,
        InitialScanTracker tracker,
        MonitoringStateCoordinator coordinator)
    {
        _store = store;
        _blacklist = blacklist;
        _notifications = notifications;
        _logger = logger;
        _tracker = tracker;
        _coordinator = coordinator;
    }

    /// <summary>
    /// The initial scan runs to completion before any watch is armed. MarkCompleted runs even if
    /// that scan failed, because InitialScan logs and swallows errors. The final infinite delay
    /// keeps the service alive until the stopping token cancels it.
    /// </summary>
    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        _logger.LogInformation("OtherStartupLocationsWatcher started");

        // ── Этап 1: Сканирование остальных точек автозапуска ────────────────
        _tracker.CurrentStage = "Сканирование остальных точек автозапуска...";
        await InitialScan(stoppingToken);
        _tracker.MarkCompleted();

        // ── Этап 2: Мониторинг изменений ────────────────────────────────────
        StartWatching(stoppingToken);
        await Task.Delay(Timeout.Infinite, stoppingToken);
    }

    #region INITIAL SCAN

    /// <summary>
    /// Scans on a pool thread with isInitial set, which keeps ProcessEntry from sending EntryAdded
    /// messages and from deleting blacklisted keys. The token only prevents the start. An exception
    /// in the HKLM or HKCU step skips every step after it.
    /// </summary>
    private Task InitialScan(CancellationToken ct)
    {
        return Task.Run(() =>
        {
            try
            {
                ScanHive(RegistryHive.LocalMachine, isInitial: true);
                ScanHive(RegistryHive.CurrentUser, isInitial: true);
                ScanAppx(isInitial: true);
                _logger.LogInformation("OtherStartupLocations initial scan complete");
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "OtherStartupLocations initial scan failed");
            }
        }, ct);
    }

    /// <summary>
    /// Reads each package folder's AppxManifest.xml under Program Files\WindowsApps and reports
    /// packages that declare a startup task. Folders without a manifest or task id are skipped, and
    /// an error in one folder is swallowed so the remaining folders still scan. These entries skip
    /// ResolveAndEnrichEntry, and their status comes from the task's enabled state.
    /// </summary>
    private void ScanAppx(bool isInitial)
    {
        var windowsApps = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "WindowsApps");
        if (!Directory.Exists(windowsApps)) return;

        foreach (var appDir in Directory.GetDirectories(windowsApps))
        {
            try
            {
                var manifestPath = Path.Combine(appDir, "AppxManifest.xml");
                if (!File.Exists(manifestPath)) continue;

                var (taskId, executable, displayName) = SystemScannerService.ReadStartupTaskFromManifest(manifestPath);
                if (string.IsNullOrEmpty(taskId)) continue;

                // Fallback: use any exe in the directory
                if (string.IsNullOrEmpty(executable))
                {
                    // When the manifest names no executable, the first .exe found directly in the
                    // folder stands in; a folder with none is skipped.
                    var anyExe = Directory.GetFiles(appDir, "*.exe").FirstOrDefault();
                    if (string.IsNullOrEmpty(anyExe)) continue;
                    executable = anyExe;
                }

                var folderName = Path.GetFileName(appDir);
                var packageFamilyName = folderName.Split('_').Length >= 2
                    ? folderName.Split('_')[0] + "_" + folderName.Split('_').Last()
                    : folderName;
                bool enabled = AppxStartupTaskHelper.ReadState(packageFamilyName, taskId);

                var entry = new StartupEntry
                {
                    Name = displayName,
                    FilePath = Path.Combine(appDir, executable),
                    CommandLine = Path.Combine(appDir, executable),
                    Location = EntryLocation.AppxStartupTask,
                    LocationDetail = taskId + " (" + Path.GetFileName(appDir) + ")",
                    Status = enabled ? EntryStatus.Safe : EntryStatus.Disabled,
                    DetectedAt = DateTime.UtcNow
                };
                entry.Id = WatcherHelper.ComputeStableId(entry);

                ProcessEntry(entry, isInitial);
            }
            catch
            {
            }
        }
    }

    /// <summary>
    /// Opens each watched path under the chosen hive and scans it, skipping keys that do not exist.
    /// Under HKCU only paths accepted by IsHkcuKey are tried, which matches the keys StartWatching
    /// watches there.
    /// </summary>
    private void ScanHive(RegistryHive hive, bool isInitial = false)
    {
        using var profile = ExecutionProfiler.Profile("Service.OtherLocationsScan");
        using var root = hive == RegistryHive.LocalMachine ? Registry.LocalMachine : Registry.CurrentUser;

        foreach (var (keyPath, location) in WatchKeys)
        {
            if (hive == RegistryHive.CurrentUser && !IsHkcuKey(keyPath, location)) continue;

            using var key = root.OpenSubKey(keyPath);
            if (key == null) continue;

            ScanKey(key, keyPath, location, hive, isInitial);
        }
    }

    /// <summary>
    /// Turns the key's own string values, then the string values of its direct subkeys, into
    /// entries; deeper levels are not read. Active Setup takes a separate path through
    /// per-component stub paths.
    /// </summary>
    private void ScanKey(RegistryKey key, string keyPath, EntryLocation location, RegistryHive hive, bool isInitial)
    {
        var hivePrefix = hive == RegistryHive.LocalMachine ? "HKLM" : "HKCU";

        if (location == EntryLocation.ActiveSetup)
        {
            ScanActiveSetupSubKeys(key, keyPath, hivePrefix, hive, isInitial);
            return;
        }

        foreach (var valName in key.GetValueNames())
        {
            var rawVal = key.GetValue(valName);
            if (location == EntryLocation.BootExecute && rawVal is string[] bootCommands)
                rawVal = string.Join(" ", bootCommands.Where(c => !string.IsNullOrWhiteSpace(c)));
            // Non-string values (for example string arrays, except BootExecute's, which are joined
            // above) and strings over 2000 characters are ignored.
            if (rawVal is not string rawCommand || string.IsNullOrWhiteSpace(rawCommand) || rawCommand.Length > 2000)
                continue;

            // Skip known non-command values in Winlogon
            if (location == EntryLocation.WinlogonShell && valName != "Shell" && valName != "Userinit")
                continue;
            if (location == EntryLocation.BootExecute && !string.Equals(valName, "BootExecute", StringComparison.OrdinalIgnoreCase))
                continue;

            // Verify it looks like a command/path
            if (!WatcherHelper.LooksLikeCommand(rawCommand))
                continue;

            // The executable path comes from this class's ParsePath, while the full value is kept
            // as CommandLine.
            var filePath = ParsePath(rawCommand);
            var entry = new StartupEntry
            {
                Name = valName,
                FilePath = filePath,
                CommandLine = rawCommand,
                Location = location,
                LocationDetail = $"{hivePrefix}\\{keyPath}\\{valName}"
            };
            // The id is computed from the entry as built here, before enrichment or
            // ResolveContextMenuClsid can change its fields.
            entry.Id = WatcherHelper.ComputeStableId(entry);
            entry.DetectedAt = DateTime.UtcNow;

            EntryOperations.ResolveAndEnrichEntry(entry, true);
            ResolveContextMenuClsid(entry, rawCommand);
            ProcessEntry(entry, isInitial);
        }

        // Winlogon and Session Manager have no subkeys to scan
        if (location == EntryLocation.WinlogonShell || location == EntryLocation.BootExecute)
            return;

        // Subkey values are named subkey\value. Unlike the top-level BootExecute value, string
        // arrays are not joined here, so the string check skips them.
        foreach (var subKeyName in key.GetSubKeyNames())
        {
            using var subKey = key.OpenSubKey(subKeyName);
            if (subKey == null) continue;

            foreach (var valName in subKey.GetValueNames())
            {
                var rawVal = subKey.GetValue(valName);
                if (rawVal is not string rawCommand || string.IsNullOrWhiteSpace(rawCommand) || rawCommand.Length > 2000)
                    continue;
                if (!WatcherHelper.LooksLikeCommand(rawCommand))
                    continue;

                var filePath = ParsePath(rawCommand);
                var entry = new StartupEntry
                {
                    Name = subKeyName + "\\" + valName,
                    FilePath = filePath,
                    CommandLine = rawCommand,
                    Location = location,
                    LocationDetail = $"{hivePrefix}\\{keyPath}\\{subKeyName}\\{valName}"
                };
                entry.Id = WatcherHelper.ComputeStableId(entry);
                entry.DetectedAt = DateTime.UtcNow;

                EntryOperations.ResolveAndEnrichEntry(entry, true);
                ResolveContextMenuClsid(entry, rawCommand);
                ProcessEntry(entry, isInitial);
            }
        }
    }

    /// <summary>
    /// Each direct subkey is one component. Names starting with '&gt;' are skipped, as are
    /// components whose stub path helper returns null. The component's key name becomes the entry
    /// name.
    /// </summary>
    private void ScanActiveSetupSubKeys(RegistryKey parentKey, string keyPath, string hivePrefix, RegistryHive hive, bool isInitial)
    {
        foreach (var appId in parentKey.GetSubKeyNames())
        {
            if (appId.StartsWith('>')) continue;

            using var appKey = parentKey.OpenSubKey(appId);
            if (appKey == null) continue;

            var stubPath = WatcherHelper.GetActiveSetupStubPath(appKey);
            if (stubPath == null) continue;

            var entry = new StartupEntry
            {
                Name = appId,
                FilePath = WatcherHelper.ParsePath(stubPath),
                CommandLine = stubPath,
                Location = EntryLocation.ActiveSetup,
                LocationDetail = $"{hivePrefix}\\{keyPath}\\{appId}"
            };
            entry.Id = WatcherHelper.ComputeStableId(entry);
            entry.DetectedAt = DateTime.UtcNow;

            EntryOperations.ResolveAndEnrichEntry(entry, true);
            ProcessEntry(entry, isInitial);
        }
    }

    /// <summary>
    /// Applies only to context menu values that start with '{'. The registered server path replaces
    /// CommandLine, while FilePath keeps what ParsePath took from the raw value. The name changes
    /// only when the class has a non-empty display name that differs from the raw text.
    /// </summary>
    private static void ResolveContextMenuClsid(StartupEntry entry, string rawValue)
    {
        if (entry.Location != EntryLocation.ContextMenu) return;
        if (!rawValue.StartsWith('{')) return;

        var (resolvedName, resolvedPath) = ClsidResolver.Resolve(rawValue);
        if (!string.IsNullOrEmpty(resolvedName) && resolvedName != rawValue)
            entry.Name = resolvedName;
        if (!string.IsNullOrEmpty(resolvedPath))
            entry.CommandLine = resolvedPath;
    }

    /// <summary>
    /// Drops entries without a file path. Outside the initial scan, a blacklist match with a
    /// DeleteKey action goes straight to ApplyBlacklistAction without being stored; any other match
    /// marks the entry KnownBad and stores it first. When AddOrUpdate returns false nothing further
    /// happens. Otherwise the matched rule's action is applied, or an unmatched entry found after
    /// startup is announced as EntryAdded.
    /// </summary>
    private void ProcessEntry(StartupEntry entry, bool isInitial)
    {
        if (string.IsNullOrWhiteSpace(entry.FilePath)) return;

        var matchedRule = _blacklist.MatchEntry(entry);

        if (matchedRule != null)
        {
            if (!isInitial && matchedRule.Action == BlacklistAction.DeleteKey)
            {
                _blacklist.ApplyBlacklistAction(entry, matchedRule, _store, _notifications);
                return;
            }

            entry.Status = EntryStatus.KnownBad;
            entry.FromBlacklist = true;
        }

        if (!WatcherHelper.AddOrUpdate(_store, _notifications, entry, matchedRule, _blacklist))
            return;

        if (matchedRule != null)
        {
            _blacklist.ApplyBlacklistAction(entry, matchedRule, _store, _notifications);
        }
        else if (!isInitial)
        {
            _notifications.Enqueue(new PipeMessage
            {
                Type = "EntryAdded",
                Payload = System.Text.Json.JsonSerializer.Serialize(entry)
            });
        }
    }

    #endregion

    #region MONITOR

    /// <summary>
    /// Opens every watched path read-only under HKLM, and the IsHkcuKey subset under HKCU, then
    /// starts one notification loop per opened key. A missing key is skipped, and an open failure
    /// is logged without stopping the others.
    /// </summary>
    private void StartWatching(CancellationToken ct)
    {
        // HKLM keys
        foreach (var (keyPath, _) in WatchKeys)
        {
            try
            {
                var key = Registry.LocalMachine.OpenSubKey(keyPath, writable: false);
                if (key == null) continue;

                _watchedKeys.Add(key);
                StartRegNotify(key.Handle, keyPath, RegistryHive.LocalMachine, ct);
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "Failed to watch registry key: {Key}", keyPath);
            }
        }

        // HKCU keys
        foreach (var (keyPath, location) in WatchKeys)
        {
            if (!IsHkcuKey(keyPath, location)) continue;

            try
            {
                var key = Registry.CurrentUser.OpenSubKey(keyPath, writable: false);
                if (key == null) continue;

                _watchedKeys.Add(key);
                StartRegNotify(key.Handle, keyPath, RegistryHive.CurrentUser, ct);
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "Failed to watch registry key: {Key}", keyPath);
            }
        }
    }

    /// <summary>
    /// Decides which watched paths are also looked up under HKCU. With the current WatchKeys it
    /// admits the two Group Policy script keys, the two Explorer keys, and the AppInit and Active
    /// Setup paths. It rejects Winlogon, Session Manager and Image File Execution Options.
    /// </summary>
    private static bool IsHkcuKey(string keyPath, EntryLocation location)
    {
        if (keyPath.StartsWith(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Group Policy", StringComparison.OrdinalIgnoreCase)) return true;
        if (keyPath.StartsWith(@"SOFTWARE\Classes", StringComparison.OrdinalIgnoreCase)) return true;
        if (keyPath.StartsWith(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Explorer", StringComparison.OrdinalIgnoreCase)) return true;
        if (keyPath.StartsWith(@"SOFTWARE\Microsoft\Windows NT\CurrentVersion\Notifications", StringComparison.OrdinalIgnoreCase)) return true;
        if (location == EntryLocation.AppInit) return true;
        if (location == EntryLocation.ActiveSetup) return true;
        return false;
    }

    /// <summary>
    /// Each key gets its own loop on a pool thread that blocks in the native wait with subtree
    /// watching on, so one thread stays occupied per watched key. A successful signal schedules a
    /// debounced rescan of the whole hive, unless monitoring is paused; then the change is dropped
    /// and the wait is simply rearmed. A failing call backs off 1.5 seconds and an exception backs
    /// off 5 seconds.
    /// </summary>
    private void StartRegNotify(SafeHandle regHandle, string keyPath, RegistryHive hive, CancellationToken ct)
    {
        _ = Task.Run(async () =>
        {
            CpuUsageHelper.AssignCurrentThreadToIdealCore();
            CpuUsageHelper.SetCurrentThreadLowPriority();
            while (!ct.IsCancellationRequested)
            {
                try
                {
                    var result = RegNotifyChangeKeyValue(
                        regHandle,
                        true,
                        RegNotifyFilter.NAME | RegNotifyFilter.VALUE | RegNotifyFilter.SET_VALUE,
                        IntPtr.Zero,
                        false);

                    // Checked right after the blocking call, since cancellation cannot interrupt
                    // the wait itself.
                    if (ct.IsCancellationRequested) break;

                    if (result == 0)
                    {
                        if (_coordinator.IsPaused) continue;

                        _logger.LogInformation("Registry change signal for {Key}, scheduling debounced scan...", keyPath);
                        ScheduleDebouncedHiveScan(hive);
                    }
                    else
                    {
                        await Task.Delay(1500, ct).ConfigureAwait(false);
                    }
                }
                catch (OperationCanceledException)
                {
                    break;
                }
                catch (Exception ex)
                {
                    _logger.LogError(ex, "Registry notification error for {Key}", keyPath);
                    await Task.Delay(5000, ct).ConfigureAwait(false);
                }
            }
        }, ct);
    }

    /// <summary>
    /// Trailing debounce per hive: every signal restarts a one-shot two-second timer, so a burst
    /// collapses into one scan. For example, signals at 0, 1.5 and 3 seconds yield one scan about 5
    /// seconds after the first. HKLM and HKCU have separate timers, so bursts in both hives give
    /// two scans.
    /// </summary>
    private void ScheduleDebouncedHiveScan(RegistryHive hive)
    {
        lock (_debounceLock)
        {
            if (hive == RegistryHive.LocalMachine)
            {
                _debounceHklm ??= new Timer(_ =>
                {
                    ExecuteDebouncedScan(RegistryHive.LocalMachine);
                });
                _debounceHklm.Change(2000, Timeout.Infinite);
            }
            else
            {
                _debounceHkcu ??= new Timer(_ =>
                {
                    ExecuteDebouncedScan(RegistryHive.CurrentUser);
                });
                _debounceHkcu.Change(2000, Timeout.Infinite);
            }
        }
    }

    /// <summary>
    /// Does the scan on a pool thread instead of inside the timer callback. It returns early if
    /// monitoring is paused before or after waiting for CPU headroom, and also if StopAsync has
    /// already disposed the gate. When another scan holds the gate, it rearms the debounce timer
    /// instead of blocking, so the rescan is retried two seconds later.
    /// </summary>
    private void ExecuteDebouncedScan(RegistryHive hive)
    {
        _ = Task.Run(async () =>
        {
            if (_coordinator.IsPaused) return;

            await CpuUsageHelper.WaitForCpuHeadroomAsync(60.0, 500, 5000).ConfigureAwait(false);

            if (_coordinator.IsPaused) return;

            bool acquired;
            try
            {
                acquired = await _scanGate.WaitAsync(0).ConfigureAwait(false);
            }
            catch (ObjectDisposedException)
            {
                return;
            }

            if (!acquired)
            {
                ScheduleDebouncedHiveScan(hive);
                return;
            }

            try
            {
                CpuUsageHelper.AssignCurrentThreadToIdealCore();
                CpuUsageHelper.SetCurrentThreadLowPriority();
                _logger.LogInformation("Executing debounced scan for hive {Hive}", hive);
                // Runs as a non-initial scan, so new entries are announced and DeleteKey rules
                // take effect.
                ScanHive(hive);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error executing debounced hive scan {Hive}", hive);
            }
            finally
            {
                try { _scanGate.Release(); } catch { }
            }
        });
    }

    #endregion

    /// <summary>
    /// The base class first cancels the stopping token and waits for ExecuteAsync. Then the
    /// debounce timers are disposed under their lock, the watched keys are closed and the scan gate
    /// is disposed, with each disposal's failures swallowed.
    /// </summary>
    public override async Task StopAsync(CancellationToken cancellationToken)
    {
        await base.StopAsync(cancellationToken).ConfigureAwait(false);

        lock (_debounceLock)
        {
            _debounceHklm?.Dispose();
            _debounceHklm = null;
            _debounceHkcu?.Dispose();
            _debounceHkcu = null;
        }

        lock (_watchedKeys)
        {
            foreach (var key in _watchedKeys)
            {
                try { key.Dispose(); } catch { }
            }
            _watchedKeys.Clear();
        }

        try { _scanGate.Dispose(); } catch { }
    }

    /// <summary>
    /// Extracts the executable from a command line. A quoted start returns the text inside the
    /// first pair of quotes, so "C:\App Dir\a.exe" /s gives C:\App Dir\a.exe; an empty pair or a
    /// missing closing quote returns the trimmed text. Text without a space is returned whole.
    /// Otherwise it cuts after the first .exe, else .com, .bat or .dll, in that order, so
    /// C:\Program Files\x.exe /q gives C:\Program Files\x.exe. With none of these it cuts at the
    /// first space.
    /// </summary>
    private static string ParsePath(string commandLine)
    {
        if (string.IsNullOrWhiteSpace(commandLine)) return string.Empty;

        var raw = commandLine.Trim();

        if (raw.StartsWith('"'))
        {
            var closingIdx = raw.IndexOf('"', 1);
            if (closingIdx > 1) return raw.Substring(1, closingIdx - 1);
            return raw;
        }

        var spaceIdx = raw.IndexOf(' ');
        if (spaceIdx <= 0) return raw;

        var exeIdx = raw.IndexOf(".exe", StringComparison.OrdinalIgnoreCase);
        if (exeIdx > 0) return raw.Substring(0, exeIdx + 4);

        var comIdx = raw.IndexOf(".com", StringComparison.OrdinalIgnoreCase);
        if (comIdx > 0) return raw.Substring(0, comIdx + 4);

        var batIdx = raw.IndexOf(".bat", StringComparison.OrdinalIgnoreCase);
        if (batIdx > 0) return raw.Substring(0, batIdx + 4);

        var dllIdx = raw.IndexOf(".dll", StringComparison.OrdinalIgnoreCase);
        if (dllIdx > 0) return raw.Substring(0, dllIdx + 4);

        return raw.Substring(0, spaceIdx);
    }
}

/// <summary>
/// Looks the class id up under HKCR\CLSID and returns its default value as the name, falling back
/// to the id. The path is the default value of InprocServer32, or of LocalServer32 when no
/// in-process server key exists. Ids not starting with '{', unregistered ids and any exception all
/// yield the id itself with an empty path.
/// </summary>
internal static class ClsidResolver
{
    internal static (string Name, string Path) Resolve(string clsid)
    {
        try
        {
            if (!clsid.StartsWith('{')) return (clsid, string.Empty);

            using var clsidKey = Registry.ClassesRoot.OpenSubKey($@"CLSID\{clsid}");

            if (clsidKey == null)
                return (clsid, string.Empty);

            var displayName = clsidKey.GetValue(null)?.ToString() ?? clsid;

            using var inprocKey = clsidKey.OpenSubKey("InprocServer32");

            if (inprocKey != null)
            {
                var dllPath = inprocKey.GetValue(null)?.ToString() ?? string.Empty;
                return (displayName, dllPath);
            }

            using var localKey = clsidKey.OpenSubKey("LocalServer32");

            if (localKey != null)
            {
                var exePath = localKey.GetValue(null)?.ToString() ?? string.Empty;
                return (displayName, exePath);
            }

            return (displayName, string.Empty);
        }
        catch
        {
            return (clsid, string.Empty);
        }
    }
}
