/*
 * Collects Windows autostart entries from registry run keys, other registry hooks, shell
 * context-menu COM servers, startup folders, auto-start services, WMI subscriptions, scheduled
 * tasks and AppX startup tasks, and matches stored entries against a scan result. ScanAllAsync
 * creates a bounded channel, starts a fixed pool of consumer tasks that enrich and collect
 * entries, then starts producer tasks that write StartupEntry objects into the channel. Registry
 * producers await their writes, while the other producers block on WriteEntry. Once every producer
 * ends, the writer is completed so consumers drain the buffer and exit, and their collected
 * entries are returned. The service, WMI, scheduled-task and AppX sections record a whole-section
 * failure in _failedLocations, and TryMatch and VerifyInScan compare stored entries with scan
 * results, with VerifyInScan keeping a lock-guarded static lookup cache.
 */
using Microsoft.Win32;
using Microsoft.Extensions.Logging;
using System.Runtime.Versioning;
using System.Threading.Channels;
using Microsoft.Win32.TaskScheduler;
using StartupMonitor.Shared.Models;
using StartupMonitor.Shared.Diagnostics;
using StartupMonitor.Service.Services.Wmi;
using Task = System.Threading.Tasks.Task;

namespace StartupMonitor.Service.Services;

#pragma warning disable CA1416

/// <summary>
/// Сервис сканирования системных автозапусков
/// </summary>
public class SystemScannerService
{
    /// <summary>
    /// Holds the locations that could not be scanned in the most recent ScanAllAsync run. It is
    /// filled by the skipRegistry branch and by the catch blocks of the service, WMI,
    /// scheduled-task and AppX producers, which run on pool threads.
    /// </summary>
    private readonly HashSet<EntryLocation> _failedLocations = [];

    /// <summary>
    /// Returns the set itself rather than a copy, so the contents change when the next scan clears
    /// and refills it.
    /// </summary>
    public IReadOnlyCollection<EntryLocation> FailedLocations => _failedLocations;

    /// <summary>
    /// Run-style keys read by ScanHiveRegistryAsync under HKLM, HKCU and each loaded user profile.
    /// Each Wow6432Node path maps to the same EntryLocation as its native twin, so the two are told
    /// apart only by LocationDetail. Wow6432Node paths are read only when allowWow64 is true, which
    /// is the HKLM case.
    /// </summary>
    private static readonly (string KeyPath, EntryLocation Location)[] RegistryLocations =
    [
        (@"Software\Microsoft\Windows\CurrentVersion\Run", EntryLocation.Registry_Run),
        (@"Software\Microsoft\Windows\CurrentVersion\RunOnce", EntryLocation.Registry_RunOnce),
        (@"Software\Microsoft\Windows\CurrentVersion\RunServices", EntryLocation.Registry_RunServices),
        (@"Software\Microsoft\Windows\CurrentVersion\Policies\Explorer\Run", EntryLocation.Registry_PoliciesRun),
        (@"Software\Wow6432Node\Microsoft\Windows\CurrentVersion\Run", EntryLocation.Registry_Run),
        (@"Software\Wow6432Node\Microsoft\Windows\CurrentVersion\RunOnce", EntryLocation.Registry_RunOnce),
        (@"Software\Wow6432Node\Microsoft\Windows\CurrentVersion\RunServices", EntryLocation.Registry_RunServices),
        (@"Software\Wow6432Node\Microsoft\Windows\CurrentVersion\Policies\Explorer\Run", EntryLocation.Registry_PoliciesRun),
    ];

    /// <summary>
    /// Further keys read by ScanOtherLocations, and each location decides how its key is read.
    /// Winlogon and Session Manager use only their own values, Active Setup uses StubPath per
    /// subkey, and the rest use own values plus every subkey's values. Under HKCU only the paths
    /// accepted by IsHkcuOtherKey are opened.
    /// </summary>
    private static readonly (string KeyPath, EntryLocation Location)[] OtherLocations =
    [
        (@"SOFTWARE\Microsoft\Windows NT\CurrentVersion\Winlogon", EntryLocation.Registry_Winlogon),
        (@"SYSTEM\CurrentControlSet\Control\Session Manager", EntryLocation.Registry_SessionManager),
        (@"SOFTWARE\Microsoft\Windows NT\CurrentVersion\Windows", EntryLocation.Registry_Windows),
        (@"SOFTWARE\Microsoft\Windows NT\CurrentVersion\Image File Execution Options", EntryLocation.Registry_Ifeo),
        (@"SOFTWARE\Microsoft\Windows\CurrentVersion\Group Policy\Scripts\Startup", EntryLocation.Registry_GroupPolicyStartup),
        (@"SOFTWARE\Microsoft\Windows\CurrentVersion\Group Policy\Scripts\Logon", EntryLocation.Registry_GroupPolicyLogon),
        (@"SOFTWARE\Microsoft\Windows\CurrentVersion\Explorer\Browser Helper Objects", EntryLocation.Registry_BrowserHelper),
        (@"SOFTWARE\Microsoft\Windows\CurrentVersion\Explorer\ShellContextMenuHandlers", EntryLocation.Registry_ShellContextMenuHandlers),
        (@"SOFTWARE\Microsoft\Active Setup\Installed Components", EntryLocation.Registry_ActiveSetup),
    ];

    /// <summary>
    /// 32-bit views of the Windows and IFEO keys, opened only under HKLM. Their location is picked
    /// by whether the path contains "Image File Execution Options".
    /// </summary>
    private static readonly string[] RegistryWow6432 =
    [
        @"SOFTWARE\Wow6432Node\Microsoft\Windows NT\CurrentVersion\Windows",
        @"SOFTWARE\Wow6432Node\Microsoft\Windows NT\CurrentVersion\Image File Execution Options",
    ];

    /// <summary>
    /// Полное сканирование всех источников автозапуска.
    /// Теперь делегирует асинхронной версии и блокирует поток.
    /// </summary>
    public List<StartupEntry> ScanAll(ILogger? logger = null, bool skipRegistry = false)
        => ScanAllAsync(logger, skipRegistry).ConfigureAwait(false).GetAwaiter().GetResult();

    /// <summary>
    /// Асинхронная версия — Producer-Consumer паттерн с Channel.
    /// Каждая локация записывает в общий канал, консюмер обогащает параллельно.
    /// </summary>
    public async Task<List<StartupEntry>> ScanAllAsync(ILogger? logger = null, bool skipRegistry = false, CancellationToken cancellationToken = default)
    {
        // The profiling scope is disposed when the method returns, so the measurement includes the
        // wait for consumers and the optional dump.
        using var _ = ExecutionProfiler.Measure("Service.ScanAll");
        // Clearing first makes FailedLocations describe only this run and not failures left from
        // an earlier scan.
        _failedLocations.Clear();

        // Sizes the consumer pool: 1 CPU gives 2 workers, 4 CPUs give 4, and 32 CPUs are capped at
        // 16.
        var workerCount = Math.Clamp(Environment.ProcessorCount, 2, 16);

        // The capacity is workerCount * 8, so 4 workers buffer 32 entries. With FullMode Wait, a
        // writer that finds the buffer full waits until a consumer reads, which throttles
        // producers to enrichment speed. Several producers and consumers share the channel, so
        // neither SingleReader nor SingleWriter is set.
        var channel = System.Threading.Channels.Channel.CreateBounded<StartupEntry>(
            new System.Threading.Channels.BoundedChannelOptions(workerCount * 8)
            {
                SingleReader = false,
                SingleWriter = false,
                FullMode = System.Threading.Channels.BoundedChannelFullMode.Wait
            });

        // collected — ConcurrentBag, чтобы consumers параллельно добавляли без гонок
        var collected = new System.Collections.Concurrent.ConcurrentBag<StartupEntry>();

        // Consumers — фиксированное число воркеров для обогащения (клампнутое к CPU),
        // запускаем их на пуле параллельно с продюсерами
        var consumers = new Task[workerCount];
        // Consumers must start before producers are awaited. Otherwise a producer writing more
        // entries than the capacity would wait forever on a full channel.
        for (var i = 0; i < workerCount; i++)
        {
            consumers[i] = Task.Run(async () =>
            {
                // ReadAllAsync ends only after the writer is completed and the buffer is empty,
                // which is why the writer is completed in the finally block below.
                await foreach (var entry in channel.Reader.ReadAllAsync().ConfigureAwait(false))
                {
                    // Обогащение записи
                    try { EntryOperations.ResolveAndEnrichEntry(entry, skipNetwork: false); } catch { }
                    // The entry is added even when enrichment threw, because the catch above is
                    // empty. A failed enrichment therefore leaves the entry with only the fields
                    // its producer set.
                    collected.Add(entry);
                }
            });
        }

        // Producers — параллельный запуск всех асинхронных и синхронных источников
        var tasks = new List<Task>();
        // An exception from any producer, including cancellation, is rethrown by WhenAll after the
        // finally block has completed the writer.
        try
        {
            // Skipping the registry marks all 13 registry locations as failed and starts neither
            // registry producer. The CLSID context-menu scan is skipped too, because it runs
            // inside ScanOtherLocationsProducer.
            if (skipRegistry)
            {
                logger?.LogWarning("Scanner: сканирование реестра пропущено (троттлинг по нагрузке CPU)");
                _failedLocations.Add(EntryLocation.Registry_Run);
                _failedLocations.Add(EntryLocation.Registry_RunOnce);
                _failedLocations.Add(EntryLocation.Registry_RunServices);
                _failedLocations.Add(EntryLocation.Registry_PoliciesRun);
                _failedLocations.Add(EntryLocation.Registry_Winlogon);
                _failedLocations.Add(EntryLocation.Registry_SessionManager);
                _failedLocations.Add(EntryLocation.Registry_Windows);
                _failedLocations.Add(EntryLocation.Registry_Ifeo);
                _failedLocations.Add(EntryLocation.Registry_GroupPolicyStartup);
                _failedLocations.Add(EntryLocation.Registry_GroupPolicyLogon);
                _failedLocations.Add(EntryLocation.Registry_BrowserHelper);
                _failedLocations.Add(EntryLocation.Registry_ShellContextMenuHandlers);
                _failedLocations.Add(EntryLocation.Registry_ActiveSetup);
            }
            else
            {
                // Called directly rather than through Task.Run, so ScanRegistryAsync runs on this
                // thread up to its first await, including the synchronous GetUserProfiles call.
                tasks.Add(ScanRegistryAsync(channel.Writer, cancellationToken));
                // If the token is already cancelled when Task.Run is called, the delegate never
                // runs and the task is cancelled, which WhenAll then rethrows.
                tasks.Add(Task.Run(() => ScanOtherLocationsProducer(channel.Writer, cancellationToken), cancellationToken));
            }
            // Startup folders get their own task and run alongside the registry producers.
            tasks.Add(Task.Run(() => ScanStartupFoldersProducer(channel.Writer, cancellationToken), cancellationToken));
            // These four scans run one after another in a single task, so a slow one delays those
            // after it. Each catches its own exceptions, so a failure, or a cancellation raised
            // inside one of their try blocks, is recorded or logged there and the next scan still
            // runs.
            tasks.Add(Task.Run(() =>
            {
                ScanServicesProducer(channel.Writer, logger, cancellationToken);
                ScanWmiSubscriptionsProducer(channel.Writer, logger, cancellationToken);
                ScanTaskSchedulerProducer(channel.Writer, logger, cancellationToken);
                ScanAppxStartupTasksProducer(channel.Writer, logger, cancellationToken);
            }, cancellationToken));

            // Waits for every producer. ConfigureAwait(false) keeps the continuation off any
            // captured context, which ScanAll's blocking wait relies on.
            await Task.WhenAll(tasks).ConfigureAwait(false);
        }
        finally
        {
            // TryComplete does not throw if the writer is already completed, so it can run
            // unconditionally, even after a producer failed.
            channel.Writer.TryComplete(); // всегда закрываем, чтобы консюмеры вышли из цикла
        }

        // This line is reached only when every producer succeeded. When a producer threw, the
        // exception leaves the method after the finally block, and the consumers finish draining
        // on their own.
        await Task.WhenAll(consumers).ConfigureAwait(false); // ждём обогащения

        // ConcurrentBag has no defined order, so the order of the returned list can differ between
        // runs over the same system.
        var all = collected.ToList();
        logger?.LogInformation("Scanner: всего просканировано {Total} записей", all.Count);

        // Статистика по Location
        if (logger != null && all.Count > 0)
        {
            // Produces text such as "Registry_Run=12, Service=140", with one group per location
            // that has entries.
            var breakdown = all.GroupBy(e => e.Location).Select(g => $"{g.Key}={g.Count()}");
            logger.LogInformation("Scanner: разбивка по Location — {Breakdown}", string.Join(", ", breakdown));

            // Дамп всех записей для диагностики (только при уровне Debug)
            if (logger.IsEnabled(LogLevel.Debug))
            {
                try
                {
                    // The dump goes under the application's base directory and is overwritten on
                    // every Debug-level scan.
                    var dumpPath = Path.Combine(AppContext.BaseDirectory, "logs", "scanner-dump.txt");
                    Directory.CreateDirectory(Path.GetDirectoryName(dumpPath)!);
                    // Columns are padded to minimum widths of 8, 50 and 80 characters. Longer
                    // values are not cut, so they push the following columns to the right.
                    var lines = all.Select(e => $"{e.Location,-8} | {e.Name,-50} | {e.FilePath,-80} | {e.LocationDetail}");
                    // A failure to create the folder or write the file is only logged as a warning
                    // and does not affect the returned list.
                    File.WriteAllLines(dumpPath, lines);
                    logger.LogInformation("Scanner: дамп записан в {Path} ({Count} строк)", dumpPath, all.Count);
                }
                catch (Exception ex)
                {
                    logger.LogWarning(ex, "Scanner: не удалось записать дамп");
                }
            }
        }

        // Returns every collected entry, each enriched or left as built when enrichment failed.
        return all;
    }

    /// <summary>
    /// Producer: writes a StartupEntry to the shared channel.
    /// BoundedChannelFullMode.Wait ensures backpressure.
    /// Synchronous wrapper around async WriteAsync.
    /// </summary>
    private static void WriteEntry(ChannelWriter<StartupEntry> sink, StartupEntry entry)
        => sink.WriteAsync(entry, default).AsTask().GetAwaiter().GetResult();

    /// <summary>
    /// Any hive other than LocalMachine yields "HKCU". Callers in this class pass only LocalMachine
    /// or CurrentUser.
    /// </summary>
    private static string GetHivePrefix(RegistryHive hive)
        => hive == RegistryHive.LocalMachine ? "HKLM" : "HKCU";

    // ──────────────────────── Реестр (параллельно с ограничением параллелизма) ────────────────────────
    private async Task ScanRegistryAsync(System.Threading.Channels.ChannelWriter<StartupEntry> sink, CancellationToken ct)
    {
        // The profiler scope covers both parallel loops below, since the method awaits them before
        // it returns.
        using var scope = ExecutionProfiler.Measure("Service.ScanRegistry");
        // 1. Получаем список профилей загруженных пользователей синхронно (быстро, локальное чтение реестра HKU)
        var userProfiles = WatcherHelper.GetUserProfiles();

        // One options object serves both loops. Parallelism is clamped to between 2 and 8, and the
        // token makes ForEachAsync stop starting items and throw OperationCanceledException.
        var options = new ParallelOptions
        {
            MaxDegreeOfParallelism = Math.Clamp(Environment.ProcessorCount, 2, 8),
            CancellationToken = ct
        };

        // Two items run in parallel: HKLM includes the Wow6432Node paths, while HKCU skips them.
        await Parallel.ForEachAsync(new[]
        {
            (Hive: Registry.LocalMachine, Prefix: "HKLM", AllowWow64: true),
            (Hive: Registry.CurrentUser, Prefix: "HKCU", AllowWow64: false)
        }, options, async (h, token) =>
        {
            // Cancellation raised inside ScanHiveRegistryAsync propagates out of this loop,
            // because the body has no catch.
            await ScanHiveRegistryAsync(h.Hive, h.Prefix, h.AllowWow64, sink, token).ConfigureAwait(false);
        }).ConfigureAwait(false);

        // 2. Параллельно сканируем профили
        await Parallel.ForEachAsync(userProfiles, options, async (p, token) =>
        {
            // The empty catch makes a failure or cancellation in one profile skip only that
            // profile, without ending the loop.
            try
            {
                // Opens the profile by SID under HKEY_USERS, where it is present only if loaded.
                // The prefix becomes "HKCU\<username>", so its entries get details such as
                // HKCU\<username>\Software\...\Run\ValueName.
                using var userKey = Registry.Users.OpenSubKey(p.sid);
                if (userKey == null) return;

                await ScanHiveRegistryAsync(userKey, $@"HKCU\{p.username}", false, sink, token).ConfigureAwait(false);
            }
            catch { }
        }).ConfigureAwait(false);
    }

    /// <summary>
    /// Собирает все записи из одного дерева реестра (HKLM или HKCU) в канал.
    /// </summary>
    private static async Task ScanHiveRegistryAsync(
        RegistryKey baseKey,
        string hivePrefix,
        bool allowWow64,
        System.Threading.Channels.ChannelWriter<StartupEntry> sink,
        CancellationToken ct)
    {
        // Runs through all eight RegistryLocations for one root. Each key is read independently,
        // so one unreadable key does not stop the others.
        foreach (var (keyPath, location) in RegistryLocations)
        {
            // The check sits outside the try, so cancellation leaves this method instead of being
            // swallowed by the catch below.
            ct.ThrowIfCancellationRequested();
            // Drops 32-bit view paths for roots where allowWow64 is false, which are HKCU and the
            // user profiles.
            if (!allowWow64 && keyPath.Contains("Wow6432Node", StringComparison.OrdinalIgnoreCase))
                continue;

            try
            {
                using var key = baseKey.OpenSubKey(keyPath);
                if (key == null) continue;

                // Example: root prefix "HKLM" and the Run path give
                // "HKLM\Software\Microsoft\Windows\CurrentVersion\Run", and the value name is
                // appended later in MakeRegistryEntry.
                var detailPrefix = $@"{hivePrefix}\{keyPath}";
                string[] valueNames;
                // If value names cannot be listed, only this key is skipped.
                try { valueNames = key.GetValueNames(); } catch { continue; }

                foreach (var valueName in valueNames)
                {
                    string? value;
                    // The "as string" cast makes REG_DWORD, binary and multi-string values null,
                    // and the null is dropped by the next check. GetValue returns REG_EXPAND_SZ
                    // data with environment variables already expanded.
                    try { value = key.GetValue(valueName) as string; } catch { continue; }
                    // Blank values and values that WatcherHelper.LooksLikeCommand rejects produce
                    // no entry.
                    if (string.IsNullOrWhiteSpace(value) || !WatcherHelper.LooksLikeCommand(value))
                        continue;

                    var entry = MakeRegistryEntry(valueName, value, location, detailPrefix, keyPath);
                    // The awaited write applies channel backpressure without blocking a thread. A
                    // cancellation thrown here is caught by the catch below, and the next
                    // iteration's ThrowIfCancellationRequested then rethrows it.
                    await sink.WriteAsync(entry, ct).ConfigureAwait(false);
                }
            }
            catch
            {
                // ключ недоступен — пропускаем
            }
        }
    }

    /// <summary>
    /// Builds a registry entry whose LocationDetail is the full value path, for example
    /// HKLM\...\Run\ValueName. FilePath is the executable that ParsePath extracts from the command,
    /// and CommandLine keeps the raw value.
    /// </summary>
    private static StartupEntry MakeRegistryEntry(
        string valueName, string value,
        EntryLocation location,
        string detailPrefix, string keyPath)
    {
        var path = WatcherHelper.ParsePath(value);
        var entry = new StartupEntry
        {
            Name = valueName,
            FilePath = path,
            CommandLine = value,
            Location = location,
            LocationDetail = $@"{detailPrefix}\{valueName}"
        };
        // The Id is set last because ComputeStableId is given the filled-in entry.
        entry.Id = WatcherHelper.ComputeStableId(entry);
        return entry;
    }

    /// <summary>
    /// Runs the remaining registry keys and then the CLSID scan in sequence on the same pool task.
    /// </summary>
    private static void ScanOtherLocationsProducer(ChannelWriter<StartupEntry> sink, CancellationToken ct)
    {
        ScanOtherLocations(sink, ct);
        ScanClsidEntries(sink, ct);
    }

    // ──────────────────────── Другие локации реестра ────────────────────────
    /// <summary>
    /// Сканирует остальные ключи автозапуска в обоих HKLM и HKCU.
    /// </summary>
    private static void ScanOtherLocations(ChannelWriter<StartupEntry> sink, CancellationToken ct)
    {
        // Reads both roots with the same OtherLocations list. HKCU is narrowed by IsHkcuOtherKey,
        // and the Wow6432 loop below skips HKCU entirely.
        foreach (var hive in new[] { RegistryHive.LocalMachine, RegistryHive.CurrentUser })
        {
            using var root = hive == RegistryHive.LocalMachine
                ? Registry.LocalMachine
                : Registry.CurrentUser;

            foreach (var (keyPath, location) in OtherLocations)
            {
                // Outside the try, so cancellation ends the whole producer instead of skipping one
                // key.
                ct.ThrowIfCancellationRequested();
                // Under HKCU, six of the nine paths pass: both Group Policy keys, both Explorer
                // keys, the Windows key and Active Setup. Winlogon, Session Manager and IFEO are
                // read from HKLM only.
                if (hive == RegistryHive.CurrentUser && !IsHkcuOtherKey(keyPath))
                    continue;

                try
                {
                    using var key = root.OpenSubKey(keyPath);
                    if (key == null) continue;

                    // Gives "HKLM" or "HKCU" for LocationDetail. Unlike the run-key scan, no
                    // per-user-profile prefix exists here.
                    var hivePrefix = GetHivePrefix(hive);
                    // The key's own values are always read first, and ScanKeyValues applies the
                    // per-location value-name filters.
                    ScanKeyValues(key, keyPath, location, hivePrefix, sink);

                    // Winlogon and Session Manager stop after their own values, because only
                    // specific named values there count.
                    if (location is EntryLocation.Registry_Winlogon or EntryLocation.Registry_SessionManager)
                        continue;

                    // Active Setup reads only each subkey's StubPath, which avoids turning every
                    // string value of every component into an entry.
                    if (location == EntryLocation.Registry_ActiveSetup)
                    {
                        ScanActiveSetupSubKeys(key, keyPath, location, hivePrefix, sink);
                        continue;
                    }

                    // For the remaining locations, every direct subkey's string values are tested,
                    // for example each program subkey under IFEO.
                    ScanSubKeyValues(key, keyPath, location, hivePrefix, sink);
                }
                catch
                {
                }
            }

            // Adds the 32-bit views of the Windows and IFEO keys. The HKCU check is inside the
            // loop, so under HKCU both paths are passed over.
            foreach (var path in RegistryWow6432)
            {
                if (hive == RegistryHive.CurrentUser) continue;

                try
                {
                    using var key = root.OpenSubKey(path);
                    if (key == null) continue;
                    // The IFEO view maps to Registry_Ifeo and the other path maps to
                    // Registry_Windows, matching the native keys.
                    var location = path.Contains("Image File Execution Options", StringComparison.OrdinalIgnoreCase)
                        ? EntryLocation.Registry_Ifeo
                        : EntryLocation.Registry_Windows;
                    // The prefix is fixed to "HKLM", which holds because this loop only does work
                    // for LocalMachine.
                    ScanKeyValues(key, path, location, "HKLM", sink);
                    ScanSubKeyValues(key, path, location, "HKLM", sink);
                }
                catch
                {
                }
            }
        }
    }

    /// <summary>
    /// Читает все значения из заданного ключа.
    /// </summary>
    /// <param name="key">Открытый ключ реестра.</param>
    /// <param name="keyPath">Путь ключа.</param>
    /// <param name="location">Категория записи.</param>
    /// <param name="hivePrefix">Префикс корневого ключа (HKLM/HKCU).</param>
    /// <param name="sink">Канал, куда записываются найденные записи.</param>
    private static void ScanKeyValues(RegistryKey key, string keyPath, EntryLocation location,
        string hivePrefix, ChannelWriter<StartupEntry> sink)
    {
        // Every entry from this key gets a detail of the form prefix\keyPath\valueName, with the
        // prefix shared here.
        var detailPrefix = $@"{hivePrefix}\{keyPath}";
        // GetValueNames is not wrapped here, so a failure ends this key in the caller's catch.
        foreach (var valueName in key.GetValueNames())
        {
            var rawValue = key.GetValue(valueName);
            // BootExecute is a multi-string value, joined with spaces into one command. For
            // example, ["a b", "c"] becomes "a b c". This join happens only for Session Manager,
            // and other multi-string values are dropped on the next line.
            if (location == EntryLocation.Registry_SessionManager && rawValue is string[] multi)
                rawValue = string.Join(" ", multi);
            // Drops non-strings, blank strings and values longer than 2000 characters.
            if (rawValue is not string value || string.IsNullOrWhiteSpace(value) || value.Length > 2000)
                continue;

            // Only Shell and Userinit are kept for Winlogon, and this comparison is ordinal and
            // case-sensitive.
            if (location == EntryLocation.Registry_Winlogon
                && !(valueName == "Shell" || valueName == "Userinit"))
                continue;

            // Only BootExecute is kept for Session Manager, matched case-insensitively.
            if (location == EntryLocation.Registry_SessionManager
                && !string.Equals(valueName, "BootExecute", StringComparison.OrdinalIgnoreCase))
                continue;

            // Applies the same command heuristic as the run keys, after the name filters above.
            if (!WatcherHelper.LooksLikeCommand(value))
                continue;

            var path = WatcherHelper.ParsePath(value);
            var entry = new StartupEntry
            {
                Name = valueName,
                FilePath = path,
                CommandLine = value,
                Location = location,
                LocationDetail = $@"{detailPrefix}\{valueName}"
            };
            entry.Id = WatcherHelper.ComputeStableId(entry);
            // WriteEntry blocks this pool thread while the channel is full.
            WriteEntry(sink, entry);
        }
    }

    /// <summary>
    /// Сканирует значения подключей внутри ключа (для Browser Helper Objects, Component Categories).
    /// </summary>
    private static void ScanSubKeyValues(RegistryKey parentKey, string keyPath, EntryLocation location,
        string hivePrefix, ChannelWriter<StartupEntry> sink)
    {
        // If the subkeys cannot be listed, the key produces no subkey entries.
        string[] subKeyNames;
        try { subKeyNames = parentKey.GetSubKeyNames(); } catch { return; }
        foreach (var subKeyName in subKeyNames)
        {
            // The per-subkey try means an unreadable subkey or a failed write skips only that
            // subkey.
            try
            {
                using var subKey = parentKey.OpenSubKey(subKeyName);
                if (subKey == null) continue;

                foreach (var valueName in subKey.GetValueNames())
                {
                    var rawValue = subKey.GetValue(valueName);
                    // Uses the same filters as ScanKeyValues: string values only, not blank, at
                    // most 2000 characters.
                    if (rawValue is not string value || string.IsNullOrWhiteSpace(value) || value.Length > 2000)
                        continue;

                    if (WatcherHelper.LooksLikeCommand(value))
                    {
                        var path = WatcherHelper.ParsePath(value);
                        // Name joins subkey and value, for example "prog.exe\Debugger", and the
                        // detail adds the full key path before it. No value-name filter applies at
                        // this level.
                        var entry = new StartupEntry
                        {
                            Name = $"{subKeyName}\\{valueName}",
                            FilePath = path,
                            CommandLine = value,
                            Location = location,
                            LocationDetail = $@"{hivePrefix}\{keyPath}\{subKeyName}\{valueName}"
                        };
                        entry.Id = WatcherHelper.ComputeStableId(entry);
                        WriteEntry(sink, entry);
                    }
                }
            }
            catch
            {
            }
        }
    }

    /// <summary>
    /// Сканирует Active Setup: для каждого подключа читается StubPath.
    /// Пропускает подключи с именем, начинающимся с '>'.
    /// </summary>
    private static void ScanActiveSetupSubKeys(RegistryKey parentKey, string keyPath, EntryLocation location,
        string hivePrefix, ChannelWriter<StartupEntry> sink)
    {
        // A listing failure leaves Active Setup with no subkey entries.
        string[] subKeyNames;
        try { subKeyNames = parentKey.GetSubKeyNames(); } catch { return; }
        foreach (var subKeyName in subKeyNames)
        {
            // Подключи с именем, начинающимся с '>', пропускаются
            if (subKeyName.StartsWith('>'))
                continue;

            // Errors in one component skip only that component.
            try
            {
                using var subKey = parentKey.OpenSubKey(subKeyName);
                if (subKey == null) continue;

                // StubPath — стандартный способ Active Setup
                var stubPath = WatcherHelper.GetActiveSetupStubPath(subKey);
                // A null StubPath produces no entry. Unlike other registry values, the StubPath is
                // not passed through LooksLikeCommand or the 2000-character limit.
                if (stubPath != null)
                {
                    var path = WatcherHelper.ParsePath(stubPath);
                    // Name is the component's subkey name, and the detail is the subkey path
                    // without a value name.
                    var entry = new StartupEntry
                    {
                        Name = subKeyName,
                        FilePath = path,
                        CommandLine = stubPath,
                        Location = location,
                        LocationDetail = $@"{hivePrefix}\{keyPath}\{subKeyName}"
                    };
                    entry.Id = WatcherHelper.ComputeStableId(entry);
                    WriteEntry(sink, entry);
                }
            }
            catch
            {
            }
        }
    }

    // ──────────────────────── COM CLSID InprocServer32 ────────────────────────
    /// <summary>
    /// Сканирует все COM-объекты с именами ContextMenuHandlers.
    /// </summary>
    private static void ScanClsidEntries(ChannelWriter<StartupEntry> sink, CancellationToken ct)
    {
        // The profiler scope covers both phases: gathering CLSIDs from the handler keys, then
        // resolving their server paths.
        using var scope = ExecutionProfiler.Measure("Service.ScanClsid");
        // ContextMenuHandlers keys under HKEY_CLASSES_ROOT for all files, directories, folders,
        // drives, file-system objects and directory backgrounds.
        var handlerKeys = new[]
        {
            @"*\shellex\ContextMenuHandlers",
            @"Directory\shellex\ContextMenuHandlers",
            @"Folder\shellex\ContextMenuHandlers",
            @"Drive\shellex\ContextMenuHandlers",
            @"AllFileSystemObjects\shellex\ContextMenuHandlers",
            @"Directory\Background\shellex\ContextMenuHandlers"
        };

        // Собираем уникальные CLSID из всех обработчиков
        var clsidToHandler = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        // Phase one fills clsidToHandler with each distinct CLSID and the first handler name that
        // referred to it.
        foreach (var regPath in handlerKeys)
        {
            try
            {
                // A missing handler key for one shell type is skipped.
                using var typeKey = Registry.ClassesRoot.OpenSubKey(regPath);
                if (typeKey == null) continue;

                string[] handlerNames;
                try { handlerNames = typeKey.GetSubKeyNames(); } catch { continue; }

                foreach (var hName in handlerNames)
                {
                    try
                    {
                        string? clsid = null;
                        // Trimming lets a subkey name with surrounding spaces still be recognised
                        // as a braced CLSID.
                        var trimmed = hName.Trim();

                        // Если имя подключа — сам CLSID
                        if (trimmed.StartsWith('{') && trimmed.EndsWith('}'))
                        {
                            // A subkey named with a braced value is used as the CLSID directly,
                            // without reading its default value.
                            clsid = trimmed;
                        }
                        else
                        {
                            // Иначе читаем (Default) значение как CLSID
                            using var hKey = typeKey.OpenSubKey(hName);
                            // Reads the handler's default value. A null subkey or a missing value
                            // gives null and leaves clsid unset.
                            var defVal = hKey?.GetValue(null)?.ToString()?.Trim();
                            if (!string.IsNullOrEmpty(defVal))
                            {
                                // Извлекаем {GUID} из значения
                                var startIdx = defVal.IndexOf('{');
                                // The closing brace is searched for only after the opening one.
                                // For "x {ABCD} y", startIdx is 2 and endIdx is 7, so Substring(2,
                                // 6) gives "{ABCD}".
                                var endIdx = startIdx >= 0 ? defVal.IndexOf('}', startIdx + 1) : -1;
                                if (startIdx >= 0 && endIdx > startIdx)
                                {
                                    clsid = defVal.Substring(startIdx, endIdx - startIdx + 1);
                                }
                                else if (defVal.StartsWith('{'))
                                {
                                    // An opening brace with no closing brace keeps the whole
                                    // value, which is then looked up under CLSID as is.
                                    clsid = defVal;
                                }
                            }
                        }

                        // Handlers that yield no CLSID are dropped.
                        if (string.IsNullOrEmpty(clsid)) continue;

                        // The dictionary ignores case, so the same CLSID written in different case
                        // is kept once, under the first handler name found.
                        if (!clsidToHandler.ContainsKey(clsid))
                            clsidToHandler[clsid] = hName;
                    }
                    catch { }
                }
            }
            catch { }
        }

        // Stops when no handler produced a CLSID, so the CLSID root is never opened.
        if (clsidToHandler.Count == 0) return;

        // Теперь ищем каждый CLSID в HKCR\CLSID
        try
        {
            // Phase two resolves each CLSID under HKCR\CLSID. A missing root ends the scan with no
            // entries.
            using var clsidRoot = Registry.ClassesRoot.OpenSubKey("CLSID");
            if (clsidRoot == null) return;

            foreach (var (clsid, handlerName) in clsidToHandler)
            {
                try
                {
                    // CLSIDs without a registration are skipped.
                    using var clsidKey = clsidRoot.OpenSubKey(clsid);
                    if (clsidKey == null) continue;

                    // The CLSID's default value names the entry, and a missing or blank default
                    // falls back to the handler subkey name.
                    var objName = clsidKey.GetValue(null)?.ToString() ?? handlerName;
                    if (string.IsNullOrWhiteSpace(objName))
                        objName = handlerName;

                    // Проверяем InprocServer32, затем LocalServer32
                    foreach (var serverType in new[] { "InprocServer32", "LocalServer32" })
                    {
                        try
                        {
                            using var serverKey = clsidKey.OpenSubKey(serverType);
                            if (serverKey == null) continue;

                            // The server's default value is used raw for both FilePath and
                            // CommandLine, without ParsePath.
                            var dllPath = serverKey.GetValue(null)?.ToString();
                            if (string.IsNullOrWhiteSpace(dllPath)) continue;

                            // LocationDetail holds only the CLSID, not a registry path, so
                            // matching by detail compares CLSIDs.
                            var entry = new StartupEntry
                            {
                                Name = objName,
                                FilePath = dllPath,
                                CommandLine = dllPath,
                                Location = EntryLocation.Registry_ShellContextMenuHandlers,
                                LocationDetail = clsid
                            };
                            entry.Id = WatcherHelper.ComputeStableId(entry);
                            WriteEntry(sink, entry);
                            // Stops after the first server that produced an entry, so
                            // LocalServer32 is read only when InprocServer32 is missing or empty.
                            break; // берем первый доступный тип (предпочтительно InprocServer32)
                        }
                        catch { }
                    }
                }
                catch { }
            }
        }
        catch
        {
        }
    }

    /// <summary>
    /// Определяет, применяется ли конкретный ключ реестра к текущему пользователю (HKCU).
    /// </summary>
    private static bool IsHkcuOtherKey(string keyPath)
    {
        // The prefix tests ignore case, while the two exact tests use ordinal, case-sensitive ==.
        // Those two strings must therefore match their OtherLocations spelling exactly.
        return keyPath.StartsWith(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Group Policy", StringComparison.OrdinalIgnoreCase)

            || keyPath.StartsWith(@"SOFTWARE\Classes", StringComparison.OrdinalIgnoreCase)
            || keyPath.StartsWith(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Explorer", StringComparison.OrdinalIgnoreCase)
            || keyPath == @"SOFTWARE\Microsoft\Windows NT\CurrentVersion\Windows"
            || keyPath == @"SOFTWARE\Microsoft\Active Setup\Installed Components";
    }


    // ──────────────────────── Папка автозагрузки (producer wrapper) ────────────────────────
    private static void ScanStartupFoldersProducer(ChannelWriter<StartupEntry> sink, CancellationToken ct)
    {
        // Runs the folder scan on the pool task started by ScanAllAsync.
        ScanStartupFolders(sink, ct);
    }

    // ──────────────────────── Папка автозагрузки ────────────────────────
    private static void ScanStartupFolders(ChannelWriter<StartupEntry> sink, CancellationToken ct)
    {
        // One set is shared by every folder, so a file reached twice through the same path text is
        // written once. For example, the current user's Startup folder is also reached again
        // through the Users directory walk below.
        var scanned = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        // The all-users Startup folder is read first, when it resolves and exists.
        var commonStartup = Environment.GetFolderPath(Environment.SpecialFolder.CommonStartup);
        if (!string.IsNullOrEmpty(commonStartup) && Directory.Exists(commonStartup))
            ScanFolder(commonStartup, sink, scanned);

        // Cancellation is checked only here, between the common and per-user folders.
        ct.ThrowIfCancellationRequested();
        var userStartup = Environment.GetFolderPath(Environment.SpecialFolder.Startup);
        if (!string.IsNullOrEmpty(userStartup) && Directory.Exists(userStartup))
            ScanFolder(userStartup, sink, scanned);

        var commonAppData = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);
        // Takes the parent of the common application-data folder. For C:\ProgramData this gives
        // C:\, so usersDir becomes C:\Users.
        commonAppData = Path.GetDirectoryName(commonAppData);
        if (commonAppData is not null)
        {
            var usersDir = Path.Combine(commonAppData, "Users");
            // If the derived Users folder does not exist, the literal C:\Users is tried instead.
            if (!Directory.Exists(usersDir)) usersDir = @"C:\Users";
            if (Directory.Exists(usersDir))
            {
                // Visits every directory under Users, whether or not it is a real profile.
                // Directories without the roaming Startup path are skipped by the Exists check.
                foreach (var userDir in Directory.GetDirectories(usersDir))
                {
                    var userStartupFolder = Path.Combine(userDir, "AppData", "Roaming",
                        "Microsoft", "Windows", "Start Menu", "Programs", "Startup");
                    if (Directory.Exists(userStartupFolder))
                        ScanFolder(userStartupFolder, sink, scanned);
                }
            }
        }
    }

    private static void ScanFolder(string folder, ChannelWriter<StartupEntry> sink, HashSet<string> scanned)
    {
        string[] files;
        // Only files directly in the folder are listed. Access and I/O errors skip the folder,
        // while other exceptions propagate to the producer task.
        try { files = Directory.GetFiles(folder); }
        catch (UnauthorizedAccessException) { return; }
        catch (IOException) { return; }

        foreach (var file in files)
        {
            // Files ending in .disabled and desktop.ini produce no entry.
            if (file.EndsWith(".disabled", StringComparison.OrdinalIgnoreCase)) continue;
            if (Path.GetFileName(file).Equals("desktop.ini", StringComparison.OrdinalIgnoreCase)) continue;
            // HashSet.Add returns false for a path already seen in any folder during this scan.
            if (!scanned.Add(file)) continue;

            var fi = new FileInfo(file);
            // The file may have been removed between listing and this check.
            if (!fi.Exists) continue;

            // Folder entries carry no CommandLine or Status. Their LocationDetail is the
            // containing directory, shared by every file in it, which is why matching by detail is
            // not used for StartupFolder.
            var entry = new StartupEntry
            {
                Name = fi.Name,
                FilePath = fi.FullName,
                Location = EntryLocation.StartupFolder,
                LocationDetail = fi.DirectoryName ?? string.Empty
            };
            entry.Id = WatcherHelper.ComputeStableId(entry);
            WriteEntry(sink, entry);
        }
    }

    /// <summary>
    /// Producer wrapper for scanning services.
    /// </summary>
    private void ScanServicesProducer(ChannelWriter<StartupEntry> sink, ILogger? logger, CancellationToken ct)
    {
        // The whole service section is timed, including the WMI query and the writes.
        using var scope = ExecutionProfiler.Measure("Service.ScanServices");
        try
        {
            // Only services whose StartMode is Auto are returned, so manual and disabled services
            // never appear.
            using var searcher = new System.Management.ManagementObjectSearcher(
                "SELECT Name, PathName, DisplayName, StartMode, State FROM Win32_Service WHERE StartMode = 'Auto'");
            foreach (System.Management.ManagementObject service in searcher.Get())
            {
                // This check is inside the try, so a cancellation here is caught below and
                // recorded as a failed section rather than rethrown.
                ct.ThrowIfCancellationRequested();
                var name = service["Name"]?.ToString() ?? string.Empty;
                var pathName = service["PathName"]?.ToString() ?? string.Empty;
                var displayName = service["DisplayName"]?.ToString() ?? string.Empty;
                var state = service["State"]?.ToString() ?? string.Empty;

                // ParseServicePath extracts the executable from the service's PathName, and
                // CommandLine keeps the full PathName.
                var path = WatcherHelper.ParseServicePath(pathName);

                // The display name becomes Name, and the short service name becomes
                // LocationDetail. A state of "Running" maps to Active, and any other state maps to
                // Disabled.
                var entry = new StartupEntry
                {
                    Name = displayName,
                    FilePath = path,
                    CommandLine = pathName,
                    Location = EntryLocation.Service,
                    LocationDetail = name,
                    Status = string.Equals(state, "Running", StringComparison.OrdinalIgnoreCase)
                        ? EntryStatus.Active
                        : EntryStatus.Disabled
                };
                entry.Id = WatcherHelper.ComputeStableId(entry);
                WriteEntry(sink, entry);
            }
        }
        catch
        {
            // A failure marks both Service and Driver as failed, even when some services were
            // already written.
            _failedLocations.Add(EntryLocation.Service);
            _failedLocations.Add(EntryLocation.Driver);
        }
    }

    // ──────────────────────── WMI подписки (producer wrapper) ────────────────────────
    private void ScanWmiSubscriptionsProducer(ChannelWriter<StartupEntry> sink, ILogger? logger, CancellationToken ct)
    {
        using var scope = ExecutionProfiler.Measure("Service.ScanWmi");
        try
        {
            // WmiSubscriptionHelper returns finished entries, which are written as returned
            // without computing an Id here.
            var entries = WmiSubscriptionHelper.ScanSubscriptions();
            foreach (var entry in entries)
            {
                ct.ThrowIfCancellationRequested();
                WriteEntry(sink, entry);
            }
        }
        catch
        {
            // A failure during the query or writing marks the WMI section as failed, including a
            // cancellation raised inside the try.
            _failedLocations.Add(EntryLocation.WmiSubscription);
        }
    }

    // ──────────────────────── Планировщик задач (producer wrapper) ────────────────────────
    private void ScanTaskSchedulerProducer(ChannelWriter<StartupEntry> sink, ILogger? logger, CancellationToken ct)
    {
        using var scope = ExecutionProfiler.Measure("Service.ScanTaskScheduler");
        try
        {
            // TaskService connects to the local Task Scheduler and is disposed when the method
            // ends.
            using var ts = new TaskService();

            // A null collection ends the section without marking it as failed.
            var allTasks = ts.AllTasks;
            if (allTasks == null) return;

            foreach (var t in allTasks)
            {
                ct.ThrowIfCancellationRequested();
                // FormatTaskAction turns the task's first action into a command line, or falls
                // back to the task name.
                var actionPath = FormatTaskAction(t);

                // FilePath and CommandLine both receive the formatted action, so FilePath includes
                // arguments when the action has any. LocationDetail is the task's scheduler path,
                // and Status follows Enabled.
                var entry = new StartupEntry
                {
                    Name = t.Name,
                    FilePath = actionPath,
                    CommandLine = actionPath,
                    Location = EntryLocation.ScheduledTask,
                    LocationDetail = t.Path ?? string.Empty,
                    Status = t.Enabled ? EntryStatus.Active : EntryStatus.Disabled
                };
                entry.Id = WatcherHelper.ComputeStableId(entry);
                WriteEntry(sink, entry);
            }
        }
        catch
        {
            // Any failure, including cancellation inside the loop, marks ScheduledTask as failed.
            _failedLocations.Add(EntryLocation.ScheduledTask);
        }
    }

    /// <summary>
    /// Example: the path "\"C:\a\b.exe\"" with arguments " -x " becomes "C:\a\b.exe -x". If the
    /// first action is not an executable action, there is no action, or reading Definition throws,
    /// the task name is returned.
    /// </summary>
    private static string FormatTaskAction(Microsoft.Win32.TaskScheduler.Task task)
    {
        try
        {
            var action = task.Definition.Actions.FirstOrDefault();
            if (action is ExecAction exec)
            {
                var path = exec.Path?.Trim('"') ?? "";
                var args = exec.Arguments?.Trim() ?? "";
                return string.IsNullOrEmpty(args) ? path : $"{path} {args}";
            }
        }
        catch { }
        return task.Name;
    }

    // ──────────────────────── AppX StartupTask ────────────────────────

    private void ScanAppxStartupTasksProducer(ChannelWriter<StartupEntry> sink, ILogger? logger, CancellationToken ct)
    {
        // The whole AppX section is timed, including manifest parsing and ReadState calls.
        using var scope = ExecutionProfiler.Measure("Service.ScanAppx");
        try
        {
            // Package folders are looked for under Program Files\WindowsApps. If that folder does
            // not exist, the section ends without being marked as failed.
            var windowsAppsDir = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles),
                "WindowsApps");
            if (!Directory.Exists(windowsAppsDir))
                return;

            // The directory is listed once here for the count and again for the loop.
            logger?.LogInformation("Scanner: AppX StartupTask — пакетов {Count}", Directory.GetDirectories(windowsAppsDir).Length);

            foreach (var pkgDir in Directory.GetDirectories(windowsAppsDir))
            {
                try
                {
                    var manifestPath = Path.Combine(pkgDir, "AppxManifest.xml");
                    if (!File.Exists(manifestPath))
                        continue;

                    // ReadStartupTaskFromManifest returns three empty strings when the package has
                    // no startup task or its manifest cannot be read.
                    var (taskId, exeRelPath, displayName) = ReadStartupTaskFromManifest(manifestPath);
                    if (string.IsNullOrEmpty(taskId))
                        continue;

                    // Если Executable не указан в манифесте — берем первый .exe в папке пакета
                    if (string.IsNullOrEmpty(exeRelPath))
                        exeRelPath = Directory.GetFiles(pkgDir, "*.exe").FirstOrDefault();
                    // GetFiles returns full paths, and Path.Combine returns a rooted second
                    // argument unchanged. The first .exe fallback therefore survives the Combine
                    // below as is.
                    if (string.IsNullOrEmpty(exeRelPath)) continue; // не нашли exe
                    var exeFullPath = Path.Combine(pkgDir, exeRelPath);

                    // Идентификатор пакета из имени папки: первый и последний сегменты через '_'
                    var id = Path.GetFileName(pkgDir).Split('_').Length < 2 ? Path.GetFileName(pkgDir) : $"{Path.GetFileName(pkgDir).Split('_')[0]}_{Path.GetFileName(pkgDir).Split('_').Last()}";

                    // ReadState's result decides whether the entry is Active or Disabled.
                    var enabled = AppxStartupTaskHelper.ReadState(id, taskId);
                    logger?.LogInformation("Scanner: AppX StartupTask — найден {TaskId} в {Pkg} (exe={Exe}, state={State})",
                        taskId, Path.GetFileName(pkgDir), exeRelPath, enabled);

                    // The display name comes from the manifest or falls back to the task id.
                    // LocationDetail combines the task id and folder name, and only this producer
                    // sets DetectedAt.
                    var entry = new StartupEntry
                    {
                        Name = displayName,
                        FilePath = exeFullPath,
                        CommandLine = exeFullPath,
                        Location = EntryLocation.AppxStartupTask,
                        LocationDetail = $"{taskId} ({Path.GetFileName(pkgDir)})",
                        Status = enabled ? EntryStatus.Active : EntryStatus.Disabled,
                        DetectedAt = DateTime.UtcNow,
                    };
                    entry.Id = WatcherHelper.ComputeStableId(entry);
                    WriteEntry(sink, entry);
                }
                catch (Exception ex)
                {
                    // Errors in one package are logged and skipped without marking the AppX
                    // section as failed.
                    logger?.LogWarning(ex, "Scanner: AppX StartupTask — ошибка в пакете {Pkg}", Path.GetFileName(pkgDir));
                }
            }
        }
        catch (Exception ex)
        {
            // Only a failure outside the per-package loop, such as listing WindowsApps, marks AppX
            // as failed.
            _failedLocations.Add(EntryLocation.AppxStartupTask);
            logger?.LogWarning(ex, "Scanner: AppX StartupTask — ошибка всей секции");
        }
    }

    /// <summary>
    /// Parses one manifest and returns the startup task's id, executable and display name. The
    /// caller treats an empty TaskId as no startup task.
    /// </summary>
    internal static (string TaskId, string ExePath, string DisplayName) ReadStartupTaskFromManifest(string manifestPath)
    {
        try
        {
            var doc = System.Xml.Linq.XDocument.Load(manifestPath);
            // Both the Extension and StartupTask elements must be in this namespace. Extensions
            // declared under another namespace are not found.
            const string ns = "http://schemas.microsoft.com/appx/manifest/desktop/windows10";
            // The first Extension whose Category is exactly "windows.startupTask" is used, and any
            // later one is ignored.
            var ext = doc.Descendants(System.Xml.Linq.XName.Get("Extension", ns))
                .FirstOrDefault(e => e.Attribute("Category")?.Value == "windows.startupTask");
            if (ext == null)
                return (string.Empty, string.Empty, string.Empty);

            var st = ext.Descendants(System.Xml.Linq.XName.Get("StartupTask", ns)).FirstOrDefault();
            if (st == null)
                return (string.Empty, string.Empty, string.Empty);

            // A missing TaskId attribute yields an empty id, which makes the caller skip the
            // package.
            var taskId = st.Attribute("TaskId")?.Value ?? string.Empty;
            // Walks up to the nearest ancestor whose local name is Application, whatever its
            // namespace.
            var app = ext.Ancestors().FirstOrDefault(e => e.Name.LocalName == "Application");
            // The Executable attribute on the startup-task Extension wins. Otherwise the one on the
            // enclosing Application is used, and an empty result makes the caller fall back to the
            // first .exe.
            var exePath = ext.Attribute("Executable")?.Value
                         ?? app?.Attribute("Executable")?.Value
                         ?? string.Empty;
            // The first VisualElements element under the Application supplies DisplayName, and a
            // missing value falls back to the task id.
            var visual = app?.Descendants().FirstOrDefault(e => e.Name.LocalName == "VisualElements");
            var displayName = visual?.Attribute("DisplayName")?.Value ?? taskId;

            return (taskId, exePath, displayName);
        }
        catch
        {
            // A missing file, malformed XML or any other error becomes three empty strings, which
            // the caller skips.
            return (string.Empty, string.Empty, string.Empty);
        }
    }

    /// <summary>
    /// Проверяет, соответствует ли запись из БД (DB) записи из сканирования (Scan).
    /// Матч: Location + (LocationDetail ИЛИ Name ИЛИ последний сегмент Name после \).
    /// </summary>
    public static bool TryMatch(StartupEntry dbEntry, StartupEntry scannedEntry)
    {
        // Locations must always be equal. After that, any one of three rules is enough: equal
        // LocationDetail (not for startup-folder files, whose detail is the folder they share),
        // equal Name plus FilePath, or the last backslash segment of the stored Name plus FilePath.
        if (dbEntry.Location != scannedEntry.Location)
            return false;

        // Both details must be non-empty, so two empty details never count as a match.
        if (dbEntry.Location != EntryLocation.StartupFolder
            && !string.IsNullOrEmpty(dbEntry.LocationDetail) && !string.IsNullOrEmpty(scannedEntry.LocationDetail))
        {
            if (string.Equals(dbEntry.LocationDetail, scannedEntry.LocationDetail, StringComparison.OrdinalIgnoreCase))
                return true;
        }

        // Name and FilePath are compared ignoring case, and the stored entry's values must be
        // non-empty.
        if (!string.IsNullOrEmpty(dbEntry.Name) && string.Equals(dbEntry.Name, scannedEntry.Name, StringComparison.OrdinalIgnoreCase)
            && !string.IsNullOrEmpty(dbEntry.FilePath) && string.Equals(dbEntry.FilePath, scannedEntry.FilePath, StringComparison.OrdinalIgnoreCase))
        {
            return true;
        }

        if (!string.IsNullOrEmpty(dbEntry.Name) && dbEntry.Name.Contains('\\'))
        {
            // Example: a stored Name "HKCU\Software\...\Run\Updater" gives "Updater", which must
            // equal the scanned Name while the FilePaths also agree.
            var lastSegment = dbEntry.Name.Split('\\')[^1];
            if (string.Equals(lastSegment, scannedEntry.Name, StringComparison.OrdinalIgnoreCase)
                && !string.IsNullOrEmpty(dbEntry.FilePath) && string.Equals(dbEntry.FilePath, scannedEntry.FilePath, StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }
        }

        // No rule matched.
        return false;
    }

    /// <summary>
    /// The list the cached sets were built from, compared by reference. It is volatile because it
    /// is read and written from different threads.
    /// </summary>
    private static volatile List<StartupEntry>? _verifyCacheSource;
    /// <summary>
    /// The Count of the list at build time, so the sets are rebuilt when the same list grows or
    /// shrinks.
    /// </summary>
    private static int _verifyCacheCount = -1;
    /// <summary>
    /// Lookup keys of the form Location\0LocationDetail, built for each scan entry with a non-empty
    /// detail.
    /// </summary>
    private static HashSet<string>? _verifyDetailSet;
    /// <summary>
    /// Lookup keys of the form Location\0Name\0FilePath, built for each scan entry with both fields
    /// set.
    /// </summary>
    private static HashSet<string>? _verifyNamePathSet;

    /// <summary>
    /// Guards all four cache fields, so a rebuild and a read never interleave.
    /// </summary>
    private static readonly object _verifyCacheLock = new();

    /// <summary>
    /// Дополнительная проверка скана: если Watcher пропустил запись,
    /// но Scanner ее нашел при полном переборе системы.
    /// 
    /// Оптимизация: для больших сканов строит HashSet-кэш O(N) один раз
    /// и переиспользует его для всех последующих вызовов (O(1) lookup).
    /// </summary>
    public static bool VerifyInScan(StartupEntry entry, List<StartupEntry> scanResults)
    {
        // Для малых сканов — линейный поиск достаточно быстрый
        if (scanResults.Count <= 100)
            return scanResults.Any(s => TryMatch(entry, s));

        // Для больших сканов — используем кэшированный HashSet
        HashSet<string> detailSet, namePathSet;
        // The lock covers both the check and the rebuild, so two threads passing a new list build
        // the sets only once.
        lock (_verifyCacheLock)
        {
            // The sets are rebuilt only for a different list object, a different Count, or an
            // empty cache. Replacing elements in place without changing Count keeps the earlier
            // sets.
            if (!ReferenceEquals(_verifyCacheSource, scanResults) || _verifyCacheCount != scanResults.Count
                || _verifyDetailSet == null || _verifyNamePathSet == null)
            {
                // The sets ignore case, matching the case-insensitive comparisons in TryMatch.
                var ds = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                var nps = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                foreach (var s in scanResults)
                {
                    if (!string.IsNullOrEmpty(s.LocationDetail))
                        ds.Add($"{(int)s.Location}\0{s.LocationDetail}");
                    if (!string.IsNullOrEmpty(s.Name) && !string.IsNullOrEmpty(s.FilePath))
                        nps.Add($"{(int)s.Location}\0{s.Name}\0{s.FilePath}");
                }
                _verifyCacheSource = scanResults;
                _verifyCacheCount = scanResults.Count;
                _verifyDetailSet = ds;
                _verifyNamePathSet = nps;
            }
            // Copying to locals lets the lookups below use one consistent pair of sets after the
            // lock is released.
            detailSet = _verifyDetailSet;
            namePathSet = _verifyNamePathSet!;
        }

        // LocationDetail exact match
        if (entry.Location != EntryLocation.StartupFolder && !string.IsNullOrEmpty(entry.LocationDetail))
        {
            // This is the indexed form of TryMatch's detail rule and likewise does not apply to
            // StartupFolder entries.
            if (detailSet.Contains($"{(int)entry.Location}\0{entry.LocationDetail}"))
                return true;
        }

        // Name+FilePath direct match
        if (!string.IsNullOrEmpty(entry.Name) && !string.IsNullOrEmpty(entry.FilePath))
        {
            // This is the indexed form of TryMatch's Name plus FilePath rule.
            if (namePathSet.Contains($"{(int)entry.Location}\0{entry.Name}\0{entry.FilePath}"))
                return true;
        }

        // Last segment match для HKCU-путей (DB вида "HKCU\...\Run\ValueName" vs скан "ValueName")
        if (!string.IsNullOrEmpty(entry.Name) && entry.Name.Contains('\\'))
        {
            // The last-segment rule is not indexed, so names containing a backslash fall back to a
            // linear TryMatch over the whole list.
            return scanResults.Any(s => TryMatch(entry, s));
        }

        // Without a backslash in the name, failing both lookups means no match, as in TryMatch.
        return false;
    }

    /// <summary>
    /// Подробная диагностика матчинга: выводит причину несовпадения для каждой записи.
    /// </summary>
    public static void DebugMatch(StartupEntry dbEntry, List<StartupEntry> scanResults, ILogger logger)
    {
        // Logs the stored entry's fields first so the candidate lines below can be read against
        // them.
        logger.LogInformation("▶ DIAG: DB entry \"{Name}\" Location={Loc} Detail=\"{Detail}\" Path=\"{Path}\"",
            dbEntry.Name, dbEntry.Location, dbEntry.LocationDetail, dbEntry.FilePath);

        // Показываем все записи из скана с таким же Location
        var sameLocation = scanResults.Where(s => s.Location == dbEntry.Location).ToList();
        logger.LogInformation("  В скане {Total} записей, из них с Location={Loc}: {Count}",
            scanResults.Count, dbEntry.Location, sameLocation.Count);

        // When no scan entry shares the location, the locations that do exist are logged instead
        // of candidates.
        if (sameLocation.Count == 0)
        {
            var availableLocations = scanResults.Select(s => s.Location).Distinct().ToList();
            logger.LogInformation("  Доступные Location в скане: [{Locs}]",
                string.Join(", ", availableLocations));
            return;
        }

        // Показываем первые N записей с одинаковым Location
        var sample = sameLocation.Take(5).ToList();
        // At most five candidates with the same location are explained, in list order.
        for (int i = 0; i < sample.Count; i++)
        {
            var s = sample[i];
            var reasons = new List<string>();

            // Unlike TryMatch, this does not skip StartupFolder, so a detail mismatch shown for a
            // folder entry does not by itself mean the entries fail to match.
            if (!string.IsNullOrEmpty(dbEntry.LocationDetail) && !string.IsNullOrEmpty(s.LocationDetail))
            {
                if (string.Equals(dbEntry.LocationDetail, s.LocationDetail, StringComparison.OrdinalIgnoreCase))
                    reasons.Add("✓ Detail совпадает");
                else
                    reasons.Add($"✗ Detail: \"{dbEntry.LocationDetail}\" ≠ \"{s.LocationDetail}\"");
            }
            else
            {
                // Shown when either detail is empty, in which case the detail rule cannot apply.
                reasons.Add("⚠ Detail пустой");
            }

            // The Name reason is omitted when either name is empty.
            if (!string.IsNullOrEmpty(dbEntry.Name) && !string.IsNullOrEmpty(s.Name))
            {
                if (string.Equals(dbEntry.Name, s.Name, StringComparison.OrdinalIgnoreCase))
                    reasons.Add("✓ Name совпадает");
                else
                    reasons.Add($"✗ Name: \"{dbEntry.Name}\" ≠ \"{s.Name}\"");
            }

            // FilePath is reported separately, although TryMatch requires Name and FilePath to
            // agree together.
            if (!string.IsNullOrEmpty(dbEntry.FilePath) && !string.IsNullOrEmpty(s.FilePath))
            {
                if (string.Equals(dbEntry.FilePath, s.FilePath, StringComparison.OrdinalIgnoreCase))
                    reasons.Add("✓ Path совпадает");
                else
                    reasons.Add($"✗ Path: \"{dbEntry.FilePath}\" ≠ \"{s.FilePath}\"");
            }

            // Last segment check
            if (dbEntry.Name.Contains('\\'))
            {
                // Uses the same last-segment rule as TryMatch, for stored names that contain a
                // backslash.
                var lastSegment = dbEntry.Name.Split('\\')[^1];
                if (string.Equals(lastSegment, s.Name, StringComparison.OrdinalIgnoreCase))
                    reasons.Add("✓ LastSeg совпадает");
                else
                    reasons.Add($"✗ LastSeg: \"{lastSegment}\" ≠ \"{s.Name}\"");
            }

            // Writes one line per candidate, with every reason joined by semicolons.
            logger.LogInformation("  Канд[{Idx}] Name=\"{Name}\" Detail=\"{Detail}\" Path=\"{Path}\" → {Reasons}",
                i, s.Name, s.LocationDetail, s.FilePath, string.Join("; ", reasons));
        }
    }
}
