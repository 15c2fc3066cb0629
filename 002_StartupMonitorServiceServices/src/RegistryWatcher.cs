/*
 * Keeps the store in step with the Run-style autostart keys of HKLM, HKCU and each profile hive
 * under HKEY_USERS. ExecuteAsync runs one full scan, marks the tracker complete, then opens every
 * watched key read-only and arms a one-shot RegNotifyChangeKeyValue on it. The thread pool waits
 * on the event of each armed key. Each signal re-arms that key and, unless monitoring is paused,
 * restarts a 500 ms debounce timer. When the timer fires, a single-flight loop rescans every hive
 * and repeats while new requests arrive during a pass. ScanHive is the shared path for both scans,
 * and StopAsync unregisters the waits before closing the key handles.
 */
using Microsoft.Win32;
using System.Runtime.InteropServices;
using StartupMonitor.Shared.Diagnostics;
using StartupMonitor.Shared.Models;

namespace StartupMonitor.Service.Services;

// ──────────────────────────────────────────────────────────────────────────────
//  RegistryWatcher — модуль реестра на нотификациях RegNotifyChangeKeyValue
//  Заменяет O(n) поллинг на асинхронные системные прерывания реестра.
// ──────────────────────────────────────────────────────────────────────────────
public class RegistryWatcher : BackgroundService
{
    private readonly JsonDataStore _store;
    private readonly BlacklistManager _blacklist;
    private readonly NotificationService _notifications;
    private readonly ILogger<RegistryWatcher> _logger;
    private readonly InitialScanTracker _tracker;
    /// <summary>
    /// Open keys whose handles the notifications are armed on; they stay open until StopAsync or
    /// Dispose, since closing one ends its watch.
    /// </summary>
    private readonly List<RegistryKey> _watchedKeys = new();

    // ── Debounce & Single-Flight guard ──
    private readonly Timer _debounceTimer;
    /// <summary>
    /// 1 while a rescan pass is running, 0 otherwise; it is switched only through Interlocked, so
    /// timer callbacks on different threads cannot start two passes at once.
    /// </summary>
    private int _isScanning;
    /// <summary>
    /// Set to 1 by a caller that finds a pass already running; the running loop reads it to decide
    /// on one more pass, so several requests collapse into a single extra scan.
    /// </summary>
    private int _rescanRequired;
    private readonly MonitoringStateCoordinator _coordinator;

    /// <summary>
    /// Guarded by its own lock, since StartWatching fills it and StopAsync empties it.
    /// </summary>
    private readonly List<WatchedKeySubscription> _subscriptions = new();

    /// <summary>
    /// Relative paths tried under every hive; the three Wow6432Node paths are used only under HKLM,
    /// and every loop below skips them for user hives.
    /// </summary>
    private static readonly string[] WatchKeys = new[]
    {
        @"Software\Microsoft\Windows\CurrentVersion\Run",
        @"Software\Microsoft\Windows\CurrentVersion\RunOnce",
        @"Software\Microsoft\Windows\CurrentVersion\RunServices",
        @"Software\Wow6432Node\Microsoft\Windows\CurrentVersion\Run",
        @"Software\Wow6432Node\Microsoft\Windows\CurrentVersion\RunOnce",
        @"Software\Wow6432Node\Microsoft\Windows\CurrentVersion\RunServices",
        @"Software\Microsoft\Windows\CurrentVersion\Policies\Explorer\Run",
    };

    /// <summary>
    /// Ties one open key handle to the event that RegNotifyChangeKeyValue signals and to the
    /// thread-pool wait registered on that event.
    /// </summary>
    private sealed class WatchedKeySubscription : IDisposable
    {
        public SafeHandle RegHandle { get; }
        public string KeyPath { get; }
        public Microsoft.Win32.RegistryHive Hive { get; }
        public System.Threading.RegisteredWaitHandle? WaitHandle { get; set; }
        /// <summary>
        /// Auto-reset, so releasing the single wait also clears it and the next arming starts
        /// unsignalled.
        /// </summary>
        public System.Threading.AutoResetEvent NotifyEvent { get; } = new(false);

        public WatchedKeySubscription(SafeHandle regHandle, string keyPath, Microsoft.Win32.RegistryHive hive)
        {
            RegHandle = regHandle;
            KeyPath = keyPath;
            Hive = hive;
        }

        public void Dispose()
        {
            // Unregister runs before the event is disposed so the pool stops waiting on it; both
            // swallow errors so one failing subscription never stops the others from being
            // disposed.
            try { WaitHandle?.Unregister(null); } catch { }
            try { NotifyEvent.Dispose(); } catch { }
        }
    }

    public RegistryWatcher(
        JsonDataStore store,
        BlacklistManager blacklist,
        NotificationService notifications,
        ILogger<RegistryWatcher> logger,
        InitialScanTracker tracker,
        MonitoringStateCoordinator coordinator)
    {
        _store = store;
        _blacklist = blacklist;
        _notifications = notifications;
        _logger = logger;
        _tracker = tracker;
        _coordinator = coordinator;
        // Created stopped, with both times infinite; TriggerDebouncedScan is the only place that
        // starts it.
        _debounceTimer = new Timer(OnDebounceTimerFired, null, Timeout.Infinite, Timeout.Infinite);
    }

    // ── Win32 P/Invoke для регистрации callback-прерываний ──

    [Flags]
    private enum RegNotifyFilter : int
    {
        NAME = 0x0001,
        VALUE = 0x0002,
        SET_VALUE = 0x0004
    }

    /// <summary>
    /// In asynchronous form the call returns at once and signals hEvent on the first matching
    /// change, after which the key must be armed again to hear further changes; it returns 0 on
    /// success, otherwise a Win32 error code.
    /// </summary>
    [DllImport("advapi32.dll", SetLastError = true)]
    private static extern int RegNotifyChangeKeyValue(
        SafeHandle hKey,
        [MarshalAs(UnmanagedType.Bool)] bool watchSubtree,
        RegNotifyFilter notifyFilter,
        SafeHandle hEvent,
        [MarshalAs(UnmanagedType.Bool)] bool fAsynchronous);

    /// <summary>
    /// Watching is armed only after the initial scan finishes; Task.Delay(-1) then holds the method
    /// until stoppingToken is cancelled, when it throws OperationCanceledException.
    /// </summary>
    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        _logger.LogInformation("RegistryWatcher started");
        _tracker.CurrentStage = "Сканирование реестра...";
        await InitialScan(stoppingToken);
        _tracker.MarkCompleted();
        StartWatching(stoppingToken);
        await Task.Delay(-1, stoppingToken);
    }

    // ── Начальное сканирование ──
    private Task InitialScan(CancellationToken ct)
    {
        // Runs on the thread pool because the registry reads are synchronous; errors inside the
        // scan are logged and swallowed, so ExecuteAsync still marks the tracker complete and
        // starts watching.
        return Task.Run(() =>
        {
            try
            {
                ScanHive(Registry.LocalMachine, "HKLM", allowWow64: true, isInitial: true);
                ScanHive(Registry.CurrentUser, "HKCU", allowWow64: false, isInitial: true);
                foreach (var (sid, userName) in WatcherHelper.GetUserProfiles())
                {
                    using var userHive = Registry.Users.OpenSubKey(sid);
                    if (userHive != null)
                        ScanHive(userHive, $@"HKCU\{userName}", allowWow64: false, isInitial: true);
                }

                // Проактивная дедупликация — при загрузке уже существующего файла
                _store.DeduplicateEntries();
                _logger.LogInformation("Registry initial scan complete");
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Registry initial scan failed");
            }
        }, ct);
    }

    /// <summary>
    /// Shared by the initial scan and every rescan; isInitial only changes what happens to
    /// blacklist matches and whether a match is acted on or just recorded.
    /// </summary>
    private void ScanHive(Microsoft.Win32.RegistryKey baseKey, string hivePrefix, bool allowWow64, bool isInitial = false)
    {
        using var scope = ExecutionProfiler.Profile("Service.RegistryScan");

        foreach (var rawKey in WatchKeys)
        {
            // Example: for HKCU this yields four of the seven paths, since the three Wow6432Node
            // paths are skipped.
            if (!allowWow64 && rawKey.Contains("Wow6432Node", StringComparison.OrdinalIgnoreCase))
                continue;

            using var regKey = baseKey.OpenSubKey(rawKey);
            if (regKey == null) continue;

            foreach (var valueName in regKey.GetValueNames())
            {
                var val = regKey.GetValue(valueName);
                // Non-string values such as DWORD, binary or multi-string arrays, and blank
                // strings, are skipped.
                if (val is not string raw || string.IsNullOrWhiteSpace(raw))
                    continue;

                if (!WatcherHelper.LooksLikeCommand(raw)) continue;

                var filePath = WatcherHelper.ParsePath(raw);
                var location = WatcherHelper.GetLocationFromKeyPath(rawKey);

                // Example: a value named Foo under HKLM's Run key gets LocationDetail
                // HKLM\Software\Microsoft\Windows\CurrentVersion\Run\Foo.
                var entry = new StartupEntry
                {
                    Name = valueName,
                    FilePath = filePath,
                    CommandLine = raw,
                    Location = location,
                    LocationDetail = $"{hivePrefix}\\{rawKey}\\{valueName}"
                };
                entry.Id = WatcherHelper.ComputeStableId(entry);
                entry.DetectedAt = DateTime.UtcNow;
                EntryOperations.ResolveAndEnrichEntry(entry, true);

                var rule = _blacklist.MatchEntry(entry);
                if (rule != null)
                {
                    // On a rescan a Notify rule bypasses the store update and the action is
                    // applied directly. The action is skipped when the stored entry with this Id
                    // has the same command line and is already marked from the blacklist, so that
                    // value is not acted on again on each later rescan.
                    if (!isInitial && rule.Action == BlacklistAction.Notify)
                    {
                        var existing = _store.FindEntry(e => e.Id == entry.Id);
                        if (existing != null && existing.CommandLine == entry.CommandLine && existing.FromBlacklist)
                            continue;

                        _blacklist.ApplyBlacklistAction(entry, rule, _store, _notifications);
                        continue;
                    }

                    // For every other match, and for every match during the initial scan, the
                    // entry is only recorded as Blocked; the initial scan never runs a blacklist
                    // action.
                    entry.Status = EntryStatus.Blocked;
                    entry.FromBlacklist = true;
                }

                // A notification or blacklist action happens only when AddOrUpdate returns true;
                // on the initial scan even a blocked entry is announced as EntryAdded rather than
                // acted on.
                if (WatcherHelper.AddOrUpdate(_store, _notifications, entry, rule, _blacklist))
                {
                    if (rule != null && !isInitial)
                        _blacklist.ApplyBlacklistAction(entry, rule, _store, _notifications);
                    else
                        _notifications.Enqueue(new PipeMessage
                        {
                            Type = "EntryAdded",
                            Payload = System.Text.Json.JsonSerializer.Serialize(entry)
                        });
                }
            }
        }
    }

    // ── Асинхронный мониторинг через RegNotifyChangeKeyValue и ThreadPool ──

    private void StartWatching(CancellationToken ct)
    {
        // The three loops differ only in base hive and in skipping Wow6432Node outside HKLM; a key
        // that is missing or fails to open is skipped, so only existing keys are watched.
        foreach (var rawKey in WatchKeys)
        {
            try
            {
                var regKey = Registry.LocalMachine.OpenSubKey(rawKey, writable: false);
                if (regKey == null) continue;
                // Kept so the handle passed to StartRegNotify stays open.
                _watchedKeys.Add(regKey); 
                StartRegNotify(regKey.Handle, rawKey, Microsoft.Win32.RegistryHive.LocalMachine, ct);
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "Failed to watch registry key: {Key}", rawKey);
            }
        }

        foreach (var rawKey in WatchKeys)
        {
            if (rawKey.Contains("Wow6432Node", StringComparison.OrdinalIgnoreCase))
                continue;

            try
            {
                var regKey = Registry.CurrentUser.OpenSubKey(rawKey, writable: false);
                if (regKey == null) continue;
                _watchedKeys.Add(regKey);
                StartRegNotify(regKey.Handle, rawKey, Microsoft.Win32.RegistryHive.CurrentUser, ct);
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "Failed to watch registry key: {Key}", rawKey);
            }
        }

        // ── Мониторинг HKEY_USERS (пользовательские кусты) ──
        var profiles = WatcherHelper.GetUserProfiles();
        // Profiles are read once here, so a profile hive loaded later gets no watch of its own,
        // though rescans triggered by other keys still read it.
        foreach (var (sid, _) in profiles)
        {
            foreach (var rawKey in WatchKeys)
            {
                if (rawKey.Contains("Wow6432Node", StringComparison.OrdinalIgnoreCase)) continue;

                try
                {
                    var regKey = Registry.Users.OpenSubKey($@"{sid}\{rawKey}", writable: false);
                    if (regKey == null) continue;
                    _watchedKeys.Add(regKey);
                    StartRegNotify(regKey.Handle, rawKey, Microsoft.Win32.RegistryHive.CurrentUser, ct);
                }
                catch (Exception ex)
                {
                    _logger.LogWarning(ex, "Failed to watch user registry key: {Sid} / {Key}", sid, rawKey);
                }
            }
        }
    }

    /// <summary>
    /// The subscription is registered before arming so StopAsync disposes it even if arming fails.
    /// </summary>
    private void StartRegNotify(SafeHandle regHandle, string keyPath, Microsoft.Win32.RegistryHive hive, CancellationToken ct)
    {
        var sub = new WatchedKeySubscription(regHandle, keyPath, hive);
        lock (_subscriptions)
        {
            _subscriptions.Add(sub);
        }

        ArmWatcher(sub, ct);
    }

    private void ArmWatcher(WatchedKeySubscription sub, CancellationToken ct)
    {
        // This ends the re-arm cycle once the key handle is closed (StopAsync disposes the keys)
        // or the token is cancelled.
        if (ct.IsCancellationRequested || sub.RegHandle.IsClosed || sub.RegHandle.IsInvalid)
            return;

        // With watchSubtree set to true, changes under subkeys of the watched key also signal.
        int result = RegNotifyChangeKeyValue(
            sub.RegHandle,
            true, // watchSubtree
            RegNotifyFilter.NAME | RegNotifyFilter.VALUE | RegNotifyFilter.SET_VALUE,
            sub.NotifyEvent.SafeWaitHandle,
            true); // fAsynchronous

        // On a non-zero status no wait is registered, so this key produces no further
        // notifications; the failure is logged only at debug level.
        if (result != 0)
        {
            _logger.LogDebug("RegNotifyChangeKeyValue вернул статус {Status} для {Key}", result, sub.KeyPath);
            return;
        }

        // executeOnlyOnce is true and the timeout infinite, so each arming yields at most one
        // OnRegistryKeyChanged call, which arms the key again.
        sub.WaitHandle = System.Threading.ThreadPool.RegisterWaitForSingleObject(
            sub.NotifyEvent,
            OnRegistryKeyChanged,
            sub,
            Timeout.Infinite,
            true);
    }

    /// <summary>
    /// Runs on a thread-pool thread. Re-arming comes first so a change made during the debounce
    /// wait or a scan still signals; the outer catch keeps any exception from escaping a pool
    /// callback, which would end the process.
    /// </summary>
    private void OnRegistryKeyChanged(object? state, bool timedOut)
    {
        try
        {
            if (state is not WatchedKeySubscription sub) return;

            try
            {
                // CancellationToken.None is passed, so here only a closed or invalid handle ends
                // the cycle.
                ArmWatcher(sub, CancellationToken.None);
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "Ошибка перевзвода подписки реестра для {Key}", sub.KeyPath);
            }

            // While paused the key stays armed, but the change starts no scan.
            if (_coordinator.IsPaused)
                return;

            // Перезаряжаем debounce-таймер на 500мс
            TriggerDebouncedScan();
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Необработанная ошибка в пуле потоков RegistryWatcher (Zero-Crash защита)");
        }
    }

    private void TriggerDebouncedScan()
    {
        try
        {
            // Each call restarts the countdown. Example: changes at 0, 200 and 400 ms fire the
            // timer once, at 900 ms.
            _debounceTimer?.Change(500, Timeout.Infinite);
        }
        catch
        {
            // тихо игнорируем, если таймер уже Dispose() в процессе лавинообразного закрытия сервиса
        }
    }

    private void OnDebounceTimerFired(object? state)
    {
        // The returned task is discarded, so RunSingleFlightScanAsync handles its own errors
        // inside each pass.
        _ = RunSingleFlightScanAsync();
    }

    /// <summary>
    /// Example: the timer fires while pass A runs; that call sets _rescanRequired and returns, and
    /// the loop sees 1 after A and runs pass B. Any number of such calls during A still produce
    /// only B.
    /// </summary>
    private async Task RunSingleFlightScanAsync()
    {
        // Если сканирование уже запущено — фиксируем запрос на повторный проход и выходим
        if (Interlocked.CompareExchange(ref _isScanning, 1, 0) != 0)
        {
            Interlocked.Exchange(ref _rescanRequired, 1);
            return;
        }

        try
        {
            do
            {
                // Сбрасываем флаг перед началом очередного прохода
                Interlocked.Exchange(ref _rescanRequired, 0);

                await Task.Run(() =>
                {
                    try
                    {
                        _logger.LogInformation("Агрегированное сканирование реестра начато");
                        ScanHive(Registry.LocalMachine, "HKLM", allowWow64: true, isInitial: false);
                        ScanHive(Registry.CurrentUser, "HKCU", allowWow64: false, isInitial: false);
                        // Profile enumeration has its own try, so a failure there leaves the HKLM
                        // and HKCU results of this pass in place.
                        try
                        {
                            foreach (var (sid, userName) in WatcherHelper.GetUserProfiles())
                            {
                                using var userHive = Registry.Users.OpenSubKey(sid);
                                if (userHive != null)
                                    ScanHive(userHive, $@"HKCU\{userName}", allowWow64: false, isInitial: false);
                            }
                        }
                        catch (Exception ex)
                        {
                            _logger.LogWarning(ex, "Не удалось опросить профили пользователей");
                        }
                    }
                    catch (Exception ex)
                    {
                        _logger.LogError(ex, "Ошибка агрегированного сканирования реестра");
                    }
                });
            } while (Interlocked.CompareExchange(ref _rescanRequired, 0, 0) != 0);
        }
        finally
        {
            // The gate is released before the final check. A request that came after the loop's
            // last test but before this release set the flag and left; it is picked up here by
            // starting a new flight.
            Interlocked.Exchange(ref _isScanning, 0);

            // Проверяем, не прибыли ли новые сигналы во время finally — если да, стартуем заново
            if (Interlocked.Exchange(ref _rescanRequired, 0) != 0)
            {
                _ = RunSingleFlightScanAsync();
            }
        }
    }

    /// <summary>
    /// Subscriptions are disposed first so their waits are unregistered before the key handles they
    /// watch are closed.
    /// </summary>
    public override Task StopAsync(CancellationToken cancellationToken)
    {
        lock (_subscriptions)
        {
            foreach (var sub in _subscriptions)
            {
                sub.Dispose();
            }
            _subscriptions.Clear();
        }

        foreach (var k in _watchedKeys)
        {
            try { k.Dispose(); } catch { }
        }
        _watchedKeys.Clear();

        return base.StopAsync(cancellationToken);
    }

    /// <summary>
    /// Disposes the debounce timer; TriggerDebouncedScan swallows the error if a callback still
    /// reaches it afterwards. After StopAsync the key list is already empty.
    /// </summary>
    public override void Dispose()
    {
        try { _debounceTimer?.Dispose(); } catch { }
        foreach (var k in _watchedKeys) k?.Dispose();
        _watchedKeys.Clear();
        base.Dispose();
    }
}
