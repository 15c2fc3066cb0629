using System.Collections.Concurrent;
using System.IO.Pipes;
using System.IO;
using System.Security.Principal;
using System.Text.Json;
using StartupMonitor.Service.Services;
using StartupMonitor.Service.Services.VirusScan;
using StartupMonitor.Service.Services.BootTime;
using StartupMonitor.Service.Services.Delayed;
using StartupMonitor.Service.Services.Ai;
using StartupMonitor.Service.Services.ProcessInspector;
using StartupMonitor.Shared.Diagnostics;
using StartupMonitor.Shared.Helpers;
using StartupMonitor.Shared.Models;
using StartupMonitor.Shared.Models.BootTime;
using StartupMonitor.Shared.Models.Snapshot;

namespace StartupMonitor.Service.Pipe;

public class PipeServer : BackgroundService
{
    public static void NotifyExternalEntriesChanged()
        => Interlocked.Increment(ref _entriesRevision);

    private const string PipeName = "StartupMonitor";
    private const int MaxFrameCharacters = 8 * 1024 * 1024;
    private static long _entriesRevision = 1;

    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        PropertyNameCaseInsensitive = true,
        DefaultIgnoreCondition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull
    };

    private readonly JsonDataStore _store;
    private readonly InitialScanTracker _scanTracker;
    private readonly ILogger<PipeServer> _logger;
    private readonly AiRatingService _aiRating;
    private readonly RatingsCache _ratingsCache;
    private readonly HashLookupService _hashLookup;
    private readonly KasperskyScanService _kaspersky;
    private readonly SystemScannerService _scanner;
    private readonly BlacklistManager _blacklist;
    private readonly NotificationService _notifications;
    private readonly StartupMonitor.Service.Services.Remote.RemoteNotificationService _remoteNotifications;
    private readonly DelayedStartupManager _delayedStartup;
    private readonly SnapshotManager _snapshotManager;
    private readonly BootTimeService _bootTimeService;
    private readonly ProcessMetricsTracker _metricsTracker;
    private readonly ProcessInspectorService _processInspector = new();
    private readonly ProcessStartupLinker _linker;
    private readonly MonitoringStateCoordinator _coordinator;
    private readonly StartupMonitor.Service.Services.Update.GitHubUpdateService _updateService;
    private readonly WindowsFirewallService _firewallService;
    private readonly StartupMonitor.Service.Services.Firewall.ProcessPortDefenderService? _portDefenderService;
    private readonly StartupMonitor.Service.Services.Firewall.NetworkConnectionAlertService? _alertService;
    private readonly StartupMonitor.Service.Services.Firewall.AccessMatrixCoordinatorService? _accessMatrixCoordinator;
    private readonly IHostApplicationLifetime _lifetime;
    private readonly CancellationTokenSource _cts = new();
    private readonly object _uiClientsSync = new();
    private readonly ConcurrentDictionary<int, NamedPipeServerStream> _clientStreams = new();
    private readonly ConcurrentDictionary<int, Task> _clientTasks = new();
    private int _lastGetAllCount;
    private int _lastRatingCount;
    private int _activeUiClients;
    private int _nextConnectionId;
    private readonly NetworkTrafficHistoryService? _networkTrafficHistory;
    public int ActiveUiClients => Volatile.Read(ref _activeUiClients);

    public PipeServer(
        JsonDataStore store,
        InitialScanTracker scanTracker,
        ILogger<PipeServer> logger,
        ILogger<AiRatingService> aiLogger,
        HashLookupService hashLookup,
        KasperskyScanService kaspersky,
        SystemScannerService scanner,
        BlacklistManager blacklist,
        NotificationService notifications,
        StartupMonitor.Service.Services.Remote.RemoteNotificationService remoteNotifications,
        ProcessMetricsTracker metricsTracker,
        ProcessStartupLinker linker,
        DelayedStartupManager delayedStartup,
        SnapshotManager snapshotManager,
        BootTimeService bootTimeService,
        MonitoringStateCoordinator coordinator,
        StartupMonitor.Service.Services.Update.GitHubUpdateService updateService,
        WindowsFirewallService firewallService,
        IServiceProvider serviceProvider,
        IHostApplicationLifetime lifetime)
    {
        _store = store;
        _scanTracker = scanTracker;
        _logger = logger;
        _ratingsCache = new RatingsCache(_store);
        var initialConfig = _store.Load();
        var initialAiKey = initialConfig?.Settings?.AiApiKey ?? "";
        var initialAiApiUrl = initialConfig?.Settings?.AiApiUrl;
        var initialAiModel = initialConfig?.Settings?.AiModel;
        _aiRating = new AiRatingService(_ratingsCache, aiLogger, initialAiKey, initialConfig?.Language ?? "ru", initialAiApiUrl, initialAiModel);
        _hashLookup = hashLookup;
        _kaspersky = kaspersky;
        _scanner = scanner;
        _blacklist = blacklist;
        _notifications = notifications;
        _remoteNotifications = remoteNotifications;
        _metricsTracker = metricsTracker;
        _linker = linker;
        _delayedStartup = delayedStartup;
        _snapshotManager = snapshotManager;
        _bootTimeService = bootTimeService;
        _coordinator = coordinator;
        _updateService = updateService;
        _firewallService = firewallService ?? throw new ArgumentNullException(nameof(firewallService));
        _portDefenderService = serviceProvider.GetService<StartupMonitor.Service.Services.Firewall.ProcessPortDefenderService>();
        _alertService = serviceProvider.GetService<StartupMonitor.Service.Services.Firewall.NetworkConnectionAlertService>();
        _alertService?.SetAiRatingService(_aiRating);
        _accessMatrixCoordinator = serviceProvider.GetService<StartupMonitor.Service.Services.Firewall.AccessMatrixCoordinatorService>();
        _networkTrafficHistory = serviceProvider.GetService<StartupMonitor.Service.Services.NetworkTrafficHistoryService>();
        try { _alertService?.StartBackgroundScan(); } catch { }
        _lifetime = lifetime ?? throw new ArgumentNullException(nameof(lifetime));
        if (initialConfig?.Entries != null)
        {
            _linker.UpdateIndex(initialConfig.Entries);
        }

        // Подписка на снимки от ProcessMetricsTracker: снимок публикуется в общую очередь уведомлений.
        _metricsTracker.SnapshotReady += (_, snapshot) =>
        {
            try
            {
                var msg = new PipeMessage
                {
                    Type = "ProcessesSnapshot",
                    Payload = JsonSerializer.Serialize(snapshot, JsonOptions)
                };
                _notifications.Enqueue(msg);
            }
            catch
            {
                // не блокируем поток измерений из-за сбоя уведомления
            }
        };
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        _logger.LogInformation("PipeServer запущен");

        var backgroundTasks = new[]
        {
            BackgroundCleanupLoop(stoppingToken),
            BackgroundHashScanLoop(stoppingToken),
            BackgroundRatingLoop(stoppingToken)
        };

        // Запуск фоновой проверки обновлений
        _updateService.StartBackgroundCheck();

        try
        {
            while (!stoppingToken.IsCancellationRequested)
            {
                NamedPipeServerStream? pending = null;
                try
                {
                    NamedPipeServerStream pipe;
                    Task clientTask;
                    try
                    {
                        pending = NamedPipeServerStreamAcl.Create(
                            PipeName,
                            PipeDirection.InOut,
                            maxNumberOfServerInstances: -1,
                            PipeTransmissionMode.Message,
                            PipeOptions.Asynchronous,
                            inBufferSize: 65536,
                            outBufferSize: 65536,
                            PipeSecurityFactory.CreateDefault());

                        await pending.WaitForConnectionAsync(stoppingToken);
                        pipe = pending;
                        int id = Interlocked.Increment(ref _nextConnectionId);
                        _clientStreams[id] = pipe;
                        clientTask = HandleClientAsync(pipe, stoppingToken);
                        _clientTasks[id] = clientTask;
                        _ = clientTask.ContinueWith(completed =>
                        {
                            _clientTasks.TryRemove(id, out _);
                            _clientStreams.TryRemove(id, out _);
                        }, CancellationToken.None, TaskContinuationOptions.ExecuteSynchronously, TaskScheduler.Default);
                        pending = null;
                    }
                    catch (OperationCanceledException) when (stoppingToken.IsCancellationRequested)
                    {
                        break;
                    }
                    catch (Exception ex)
                    {
                        _logger.LogWarning(ex, "PipeServer: не удалось принять клиента");
                        try { await Task.Delay(1000, stoppingToken); } catch (OperationCanceledException) when (stoppingToken.IsCancellationRequested) { break; }
                    }
                }
                finally
                {
                    pending?.Dispose();
                }
                pending = null;
            }
        }
        finally
        {
            foreach (var client in _clientStreams.Values)
            {
                client.Dispose();
            }

            await Task.WhenAll(_clientTasks.Values.Concat(backgroundTasks));
        }
    }

    private async Task HandleClientAsync(NamedPipeServerStream pipe, CancellationToken ct)
    {
        bool metricsSubscribed = false;
        OnUiClientConnected();
        try
        {
            using (pipe)
            using (var reader = new StreamReader(pipe))
            using (var writer = new StreamWriter(pipe) { AutoFlush = true })
            {
                var frames = new BoundedLineReader(reader, MaxFrameCharacters);
                bool? administrator = null;

                while (!ct.IsCancellationRequested && pipe.IsConnected)
                {
                    using var readCts = CancellationTokenSource.CreateLinkedTokenSource(ct);
                    readCts.CancelAfter(TimeSpan.FromMinutes(3));
                    var line = await frames.ReadLineAsync(readCts.Token);
                    if (line is null) break;

                    var request = JsonSerializer.Deserialize<PipeMessage>(line, JsonOptions);
                    if (request is null || string.IsNullOrWhiteSpace(request.Type))
                        throw new JsonException("IPC: запрос не содержит типа команды.");

                    administrator ??= IsAdministratorClient(pipe);
                    PipeMessage response;
                    if (!IsCommandAllowed(request.Type, administrator.Value))
                    {
                        response = new PipeMessage { Type = "Error", Payload = "Для этой команды требуются права администратора." };
                    }
                    else if (request.Type == "SubscribeProcessMetrics")
                    {
                        if (!metricsSubscribed)
                        {
                            _metricsTracker.Subscribe();
                            metricsSubscribed = true;
                        }
                        response = new PipeMessage { Type = "Success" };
                    }
                    else if (request.Type == "UnsubscribeProcessMetrics")
                    {
                        if (metricsSubscribed)
                        {
                            _metricsTracker.Unsubscribe();
                            metricsSubscribed = false;
                        }
                        response = new PipeMessage { Type = "Success" };
                    }
                    else
                    {
                        response = await ProcessMessage(request, ct);
                    }

                    var payload = JsonSerializer.Serialize(response, JsonOptions);
                    if (payload.Length > MaxFrameCharacters)
                        throw new InvalidDataException("IPC: ответ превышает допустимый размер кадра.");
                    using var writeCts = CancellationTokenSource.CreateLinkedTokenSource(ct);
                    writeCts.CancelAfter(TimeSpan.FromSeconds(10));
                    await writer.WriteLineAsync(payload.AsMemory(), writeCts.Token);
                }
            }
        }
        catch (OperationCanceledException)
        {
            _logger.LogDebug("PipeServer: ожидание клиента завершено отменой или истечением lease");
        }
        catch (IOException ex)
        {
            _logger.LogDebug(ex, "PipeServer: клиент отключён или нарушил протокол");
        }
        catch (ObjectDisposedException ex)
        {
            _logger.LogDebug(ex, "PipeServer: транспорт завершён при остановке");
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "PipeServer: ошибка обработки клиента");
        }
        finally
        {
            try
            {
                if (metricsSubscribed)
                {
                    _metricsTracker.Unsubscribe();
                }
            }
            finally
            {
                OnUiClientDisconnected();
            }
        }
    }

    private bool IsAdministratorClient(NamedPipeServerStream pipe)
    {
        bool allowed = false;
        try
        {
            pipe.RunAsClient(() =>
            {
                using var identity = WindowsIdentity.GetCurrent();
                var principal = new WindowsPrincipal(identity);
                allowed = principal.IsInRole(WindowsBuiltInRole.Administrator) || identity.IsSystem;
            });
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or System.Security.SecurityException)
        {
            _logger.LogWarning(ex, "PipeServer: личность клиента не подтверждена, доступ ограничен чтением");
        }
        return allowed;
    }

    internal static bool IsCommandAllowed(string type, bool administrator) => administrator || type switch
    {
        "GetAllEntries" or "GetActiveBans" or "GetEntriesDelta" or "GetUpdateStatus" or "GetBlacklist" or "GetProcesses"
            or "GetSnapshots" or "GetStatus" or "GetRemovedEntries" or "GetBootTimeReport" or "GetProcessModules"
            or "GetFirewallStatus" or "GetHistory" or "GetRatings" or "GetMonitoringState" or "GetAppAccessMatrix"
            or "GetServiceInfo" or "GetProcessNetworkConnections" or "GetPortDefenderConfig" or "GetFirewallSilentPid0"
            or "GetAllFirewallRules" or "GetFirewallFilteringMode" or "GetNetworkTrafficHistory" or "GetPendingNetworkAlerts"
            or "SubscribeProcessMetrics" or "GetConnectionHistory" or "GetFirewallWhitelist" or "GetFirewallBlacklist"
            or "GetAlertsEnabled" or "UnsubscribeProcessMetrics" => true,
        _ => false
    };

    private void OnUiClientConnected()
    {
        lock (_uiClientsSync)
        {
            _activeUiClients++;
            if (_activeUiClients != 1) return;
            _alertService?.SetMonitorWindowActive(true);
            _portDefenderService?.SetUiActive(true);
        }
    }

    private void OnUiClientDisconnected()
    {
        lock (_uiClientsSync)
        {
            if (_activeUiClients == 0) return;
            _activeUiClients--;
            if (_activeUiClients != 0) return;
            _alertService?.SetMonitorWindowActive(false);
            _portDefenderService?.SetUiActive(false);
        }
    }

    internal async Task<PipeMessage> ProcessMessage(PipeMessage message, CancellationToken ct = default)
    {
        using var profile = ExecutionProfiler.Profile("Service.PipeProcessMessage");
        var response = new PipeMessage { Type = "Success" };

        try
        {
            switch (message.Type)
            {
                case "GetNetworkTrafficHistory":
                    var trafficRequest = JsonSerializer.Deserialize<StartupMonitor.Shared.Models.Firewall.NetworkTrafficHistoryRequest>(message.Payload, JsonOptions)
                        ?? throw new JsonException("Отсутствует запрос сетевой истории.");
                    var trafficHistory = _networkTrafficHistory?.GetHistory(trafficRequest) ?? Array.Empty<StartupMonitor.Shared.Models.Firewall.NetworkTrafficHistoryPoint>();
                    response.Type = "GetNetworkTrafficHistoryResponse";
                    response.Payload = JsonSerializer.Serialize(trafficHistory, JsonOptions);
                    break;
                case "GetAllEntries":
                    {
                        try
                        {
                            await _scanTracker.WaitAsync().WaitAsync(TimeSpan.FromSeconds(60));
                        }
                        catch (TimeoutException)
                        {
                            _logger.LogWarning("Таймаут ожидания завершения сканирования (60с)");
                        }
                        _store.DeduplicateEntries();
                        var allEntriesConfig = _store.Load();

                        // Нормализуем пути и проверяем существование файлов/задач
                        foreach (var entry in allEntriesConfig.Entries.ToList())
                        {
                            EntryOperations.ResolveAndEnrichEntry(entry, skipVerify: false);
                        }

                        _linker.UpdateIndex(allEntriesConfig.Entries);

                        int count = allEntriesConfig.Entries.Count;
                        if (count != _lastGetAllCount)
                        {
                            _logger.LogInformation("GetAllEntries: отправлено {Count} записей", count);
                        }
                        _lastGetAllCount = count;

                        response.Type = "GetAllEntriesResponse";
                        response.Payload = JsonSerializer.Serialize(allEntriesConfig.Entries, JsonOptions);
                        break;
                    }
                case "GetEntriesDelta":
                    {
                        EntriesRevisionRequest? request = null;
                        if (!string.IsNullOrWhiteSpace(message.Payload))
                        {
                            try { request = JsonSerializer.Deserialize<EntriesRevisionRequest>(message.Payload, JsonOptions); }
                            catch { }
                        }
                        long clientRevision = request?.ClientRevision ?? 0;
                        long serverRevision = Volatile.Read(ref _entriesRevision);
                        if (clientRevision == serverRevision && clientRevision > 0)
                        {
                            response.Type = "NotModified";
                            break;
                        }

                        try
                        {
                            await _scanTracker.WaitAsync().WaitAsync(TimeSpan.FromSeconds(60));
                        }
                        catch (TimeoutException)
                        {
                            _logger.LogWarning("Таймаут ожидания завершения сканирования (60с)");
                        }
                        _store.DeduplicateEntries();
                        var deltaConfig = _store.Load();
                        foreach (var entry in deltaConfig.Entries.ToList())
                            EntryOperations.ResolveAndEnrichEntry(entry, skipVerify: false);
                        _linker.UpdateIndex(deltaConfig.Entries);
                        long revision = Volatile.Read(ref _entriesRevision);
                        response.Type = "GetEntriesDeltaResponse";
                        response.Payload = JsonSerializer.Serialize(new EntriesDeltaResponse(revision, true, deltaConfig.Entries), JsonOptions);
                        break;
                    }
                case "DisableEntry":
                    var disableId = JsonSerializer.Deserialize<string>(message.Payload, JsonOptions);
                    if (disableId == null) { break; }
                    var disableConfig = _store.Load();
                    var enToDisable = disableConfig.Entries.Find(e => e.Id == disableId);
                    if (enToDisable != null)
                    {
                        var disableKillOption = disableConfig.Settings.KillOnDisable;
                        if (disableKillOption)
                        {
                            EntryOperations.KillProcess(enToDisable);
                        }

                        var (disableOk, disableError) = EntryOperations.DisableFromSystem(enToDisable);
                        if (!disableOk)
                        {
                            _logger.LogWarning("DisableFromSystem для {Type} ({Name}): {Error}", enToDisable.Location, enToDisable.Name, disableError);
                            response.Type = "Error";
                            response.Payload = disableError;
                            break;
                        }
                        enToDisable.Status = EntryStatus.Disabled;
                        _store.UpdateEntry(enToDisable);
                        NotifyExternalEntriesChanged();
                        _store.AddHistory(new HistoryEntry { ChangeType = "Disabled", EntryName = enToDisable.Name, EntryPath = enToDisable.FilePath });

                        var disableAction = disableKillOption ? "disabledKilled" : "disabledKillSkipped";
                        _notifications.Enqueue(new PipeMessage { Type = "ActionNotice", Payload = JsonSerializer.Serialize(new StartupMonitor.Shared.Models.ActionNoticePayload(enToDisable.Name ?? "", disableAction), JsonOptions) });
                    }
                    break;
                case "EnableEntry":
                    var enableId = JsonSerializer.Deserialize<string>(message.Payload, JsonOptions);
                    if (enableId == null) { break; }
                    var enableConfig = _store.Load();
                    var enToEnable = enableConfig.Entries.Find(e => e.Id == enableId);
                    if (enToEnable != null)
                    {
                        if (enToEnable.Status == EntryStatus.Disabled)
                        {
                            var (enableOk, enableError) = EntryOperations.EnableFromSystem(enToEnable);
                            if (!enableOk)
                            {
                                _logger.LogWarning("EnableFromSystem для {Type} ({Name}): {Error}", enToEnable.Location, enToEnable.Name, enableError);
                                response.Type = "Error";
                                response.Payload = enableError;
                                break;
                            }
                        }
                        else if (enToEnable.Status == EntryStatus.Blocked)
                        {
                            var blockedEntry = enableConfig.RemovedEntries.FirstOrDefault(r => r.OriginalEntryId == enToEnable.Id);
                            if (blockedEntry != null)
                            {
                                var (restoreOk, restoreError) = EntryOperations.RestoreToSystem(blockedEntry);
                                if (!restoreOk)
                                {
                                    response.Type = "Error";
                                    response.Payload = restoreError ?? "Failed to restore blocked entry";
                                    break;
                                }
                                _store.RemoveRemovedEntryByOriginalId(enToEnable.Id);
                            }
                        }

                        enToEnable.Status = EntryStatus.Active;
                        enToEnable.FromBlacklist = false;
                        _store.UpdateEntry(enToEnable);
                        NotifyExternalEntriesChanged();
                        _store.AddHistory(new HistoryEntry { ChangeType = "Enabled", EntryName = enToEnable.Name, EntryPath = enToEnable.FilePath });

                        _notifications.Enqueue(new PipeMessage { Type = "ActionNotice", Payload = JsonSerializer.Serialize(new StartupMonitor.Shared.Models.ActionNoticePayload(enToEnable.Name ?? "", "restored"), JsonOptions) });
                    }
                    break;
                case "AddToBlacklist":
                    var ruleToAdd = JsonSerializer.Deserialize<BlacklistRule>(message.Payload, JsonOptions);
                    if (ruleToAdd == null) { break; }

                    // Проверка: запрещаем блокировать системные критические процессы Windows по имени
                    if (ruleToAdd.MatchType == BlacklistMatchType.FilePath || ruleToAdd.MatchType == BlacklistMatchType.Name)
                    {
                        if (StartupMonitor.Shared.Helpers.SystemProtectionHelper.IsProtectedProcessName(ruleToAdd.Value))
                        {
                            response.Type = "Error";
                            response.Payload = $"Запрещено добавлять системный процесс Windows ({ruleToAdd.Value}) в Чёрный список";
                            break;
                        }
                    }

                    var configBlacklistAdd = _store.Load();
                    configBlacklistAdd.Blacklist.Add(ruleToAdd);
                    _store.Save(configBlacklistAdd);
                    NotifyExternalEntriesChanged();
                    _store.AddHistory(new HistoryEntry { ChangeType = "BlacklistAdded", EntryName = ruleToAdd.Value ?? "", EntryPath = "", Action = "RuleAdded" });

                    // Применяем правило к уже найденным записям
                    ReapplyBlacklist(ruleToAdd);
                    break;
                case "RemoveFromBlacklist":
                    var ruleId = JsonSerializer.Deserialize<string>(message.Payload, JsonOptions);
                    if (ruleId == null) { break; }
                    var configBlacklistRem = _store.Load();
                    var removedRule = configBlacklistRem.Blacklist.FirstOrDefault(r => r.Id == ruleId);
                    configBlacklistRem.Blacklist.RemoveAll(r => r.Id == ruleId);
                    _store.Save(configBlacklistRem);
                    NotifyExternalEntriesChanged();
                    if (removedRule != null)
                    {
                        _store.AddHistory(new HistoryEntry { ChangeType = "BlacklistRemoved", EntryName = removedRule.Value ?? "", EntryPath = "", Action = "RuleRemoved" });
                    }
                    break;
                case "RemoveFromSystem":
                    var removeSystemId = JsonSerializer.Deserialize<string>(message.Payload, JsonOptions);
                    if (removeSystemId == null) { break; }
                    var removeConfig = _store.Load();
                    var enToRemove = removeConfig.Entries.Find(e => e.Id == removeSystemId);
                    if (enToRemove != null)
                    {
                        // Принудительно убиваем процесс, если он запущен (и совпадает с правилом черного списка)
                        bool isBlacklisted = _blacklist.MatchEntry(enToRemove) != null;
                        if (isBlacklisted)
                        {
                            EntryOperations.KillProcess(enToRemove);
                        }

                        var (removed, removeError, restorePayload) = EntryOperations.RemoveFromSystem(enToRemove);
                        if (removed && restorePayload != null)
                        {
                            removeConfig.Entries.Remove(enToRemove);

                            // Add to removed entries for reversible restore
                            var removedEntry = new RemovedEntry
                            {
                                OriginalEntryId = enToRemove.Id,
                                Name = enToRemove.Name,
                                FilePath = enToRemove.FilePath,
                                Publisher = enToRemove.Publisher,
                                Location = enToRemove.Location,
                                LocationDetail = enToRemove.LocationDetail,
                                DetectedAt = enToRemove.DetectedAt,
                                RestorePayload = restorePayload
                            };
                            removeConfig.RemovedEntries.Add(removedEntry);

                            _store.Save(removeConfig);
                            NotifyExternalEntriesChanged();
                            _store.AddHistory(new HistoryEntry { ChangeType = "Removed", EntryName = enToRemove.Name, EntryPath = enToRemove.FilePath, Action = "RemovedFromSystem" });
                            response.Type = "Success";

                            _notifications.Enqueue(new PipeMessage { Type = "ActionNotice", Payload = JsonSerializer.Serialize(new StartupMonitor.Shared.Models.ActionNoticePayload(enToRemove.Name ?? "", "removed"), JsonOptions) });
                        }
                        else
                        {
                            response.Type = "Error";
                            response.Payload = removeError ?? "Failed to remove entry from system";
                        }
                    }
                    break;
                case "GetRemovedEntries":
                    response.Type = "GetRemovedEntriesResponse";
                    response.Payload = JsonSerializer.Serialize(_store.GetRemovedEntries(), JsonOptions);
                    break;
                case "RestoreEntry":
                    var restoreId = JsonSerializer.Deserialize<string>(message.Payload, JsonOptions);
                    if (restoreId == null) { break; }
                    var restoreConfig = _store.Load();
                    var entryToRestore = restoreConfig.RemovedEntries.Find(r => r.Id == restoreId);
                    if (entryToRestore != null)
                    {
                        var (ok, error) = EntryOperations.RestoreToSystem(entryToRestore);
                        if (ok)
                        {
                            restoreConfig.RemovedEntries.Remove(entryToRestore);
                            _store.Save(restoreConfig);
                            NotifyExternalEntriesChanged();
                            _store.AddHistory(new HistoryEntry { ChangeType = "Restored", EntryName = entryToRestore.Name, EntryPath = entryToRestore.FilePath, Action = "RestoredToSystem" });
                            response.Type = "Success";
                        }
                        else
                        {
                            response.Type = "Error";
                            response.Payload = error ?? "Failed to restore entry";
                        }
                    }
                    break;
                case "GetStatus":
                    response.Type = "StatusResponse";
                    response.Payload = _scanTracker.CurrentStage;
                    break;
                case "GetHistory":
                    var configHist = _store.Load();
                    response.Type = "GetHistoryResponse";
                    response.Payload = JsonSerializer.Serialize(configHist.History, JsonOptions);
                    break;
                case "GetBlacklist":
                    try
                    {
                        await _scanTracker.WaitAsync().WaitAsync(TimeSpan.FromSeconds(60));
                    }
                    catch (TimeoutException)
                    {
                        _logger.LogWarning("Таймаут ожидания завершения сканирования (60с)");
                    }
                    var configBl = _store.Load();
                    response.Type = "GetBlacklistResponse";
                    response.Payload = JsonSerializer.Serialize(configBl.Blacklist, JsonOptions);
                    break;
                case "GetRatings":
                    try
                    {
                        await _scanTracker.WaitAsync().WaitAsync(TimeSpan.FromSeconds(60));
                    }
                    catch (TimeoutException)
                    {
                        _logger.LogWarning("Таймаут ожидания завершения сканирования (60с)");
                    }

                    _store.DeduplicateEntries();
                    var configRatings = _store.Load();
                    _aiRating.UpdateUiLang(configRatings.Language);
                    var ratingsMap = new Dictionary<string, StartupRating>();
                    foreach (var entry in configRatings.Entries)
                    {
                        var cached = _aiRating.GetCached(entry);
                        if (cached != null) ratingsMap[entry.Id] = cached;
                    }
                    response.Type = "GetRatingsResponse";
                    response.Payload = JsonSerializer.Serialize(ratingsMap, JsonOptions);
                    break;
                case "CleanStale":
                    {
                        var configToClean = _store.Load();
                        var scanStartedAtUtc = DateTime.UtcNow;
                        var effectiveSkipRegScan = configToClean.Settings.CpuThrottleEnabled &&
                            CpuUsageHelper.GetCpuUsage(true) >= configToClean.Settings.CpuThrottleThreshold;
                        var snapshot = _scanner.ScanAll(_logger, effectiveSkipRegScan);
                        // Loaded again after the scan, so an entry disabled while it ran is not taken for stale.
                        configToClean = _store.Load();
                        EntryOperations.CleanupStaleEntries(configToClean.Entries, _store, snapshot, _logger, scanStartedAtUtc, _scanner.FailedLocations);
                        _store.Save(configToClean);
                        NotifyExternalEntriesChanged();
                        response.Type = "Success";
                        break;
                    }

                case "GetAiConfig":
                    {
                        var cfg = _store.Load();
                        var aiPayload = new AiConfigPayload(cfg.Settings.AiApiKey, cfg.Settings.AiApiUrl, cfg.Settings.AiModel);
                        response.Type = "GetAiConfigResponse";
                        response.Payload = JsonSerializer.Serialize(aiPayload, JsonOptions);
                        break;
                    }

                case "SetAiConfig":
                    {
                        var aiPayload = JsonSerializer.Deserialize<AiConfigPayload>(message.Payload, JsonOptions);
                        if (aiPayload != null)
                        {
                            var cfg = _store.Load();
                            cfg.Settings.AiApiKey = aiPayload.ApiKey;
                            if (!string.IsNullOrWhiteSpace(aiPayload.ApiUrl))
                                cfg.Settings.AiApiUrl = aiPayload.ApiUrl;
                            if (!string.IsNullOrWhiteSpace(aiPayload.Model))
                                cfg.Settings.AiModel = aiPayload.Model;
                            _store.Save(cfg);

                            _aiRating.UpdateConfig(aiPayload.ApiKey, aiPayload.ApiUrl, aiPayload.Model);
                            _aiRating.UpdateUiLang(cfg.Language);
                            _logger.LogInformation("AI конфигурация обновлена: Model={Model}, Url={Url}, Lang={Lang}", cfg.Settings.AiModel, cfg.Settings.AiApiUrl, cfg.Language);

                            if (!string.IsNullOrWhiteSpace(aiPayload.ApiKey) && cfg.Entries.Count > 0)
                            {
                                _ = PrefetchAndLogAsync(cfg.Entries);
                            }
                        }
                        response.Type = "Success";
                        break;
                    }

                case "TestAiConnection":
                    {
                        var aiPayload = JsonSerializer.Deserialize<AiConfigPayload>(message.Payload, JsonOptions);
                        var key = aiPayload?.ApiKey;
                        var url = aiPayload?.ApiUrl;
                        var model = aiPayload?.Model;
                        var testResult = await _aiRating.TestConnectionAsync(key, url, model);
                        response.Type = "TestAiConnectionResponse";
                        response.Payload = JsonSerializer.Serialize(new { success = testResult.Success, message = testResult.Message }, JsonOptions);
                        break;
                    }

                case "SetKillOnDisable":
                    {
                        var kill = JsonSerializer.Deserialize<bool>(message.Payload, JsonOptions);
                        var cfg = _store.Load();
                        cfg.Settings.KillOnDisable = kill;
                        _store.Save(cfg);
                        _logger.LogInformation("KillOnDisable изменён на: {Value}", kill);
                        response.Type = "Success";
                        break;
                    }

                case "SetCpuThrottle":
                    {
                        var cpuPayload = JsonSerializer.Deserialize<CpuThrottlePayload>(message.Payload, JsonOptions);
                        if (cpuPayload != null)
                        {
                            var cfg = _store.Load();
                            cfg.Settings.CpuThrottleEnabled = cpuPayload.Enabled;
                            cfg.Settings.CpuThrottleThreshold = Math.Clamp(cpuPayload.Threshold, 10, 95);
                            _store.Save(cfg);
                            _logger.LogInformation("CpuThrottle обновлён: Enabled={Enabled}, Threshold={Threshold}%",
                                cfg.Settings.CpuThrottleEnabled, cfg.Settings.CpuThrottleThreshold);
                        }
                        response.Type = "Success";
                        break;
                    }

                case "SetStrictMode":
                    {
                        StrictModePayload? strictPayload = null;
                        try { strictPayload = JsonSerializer.Deserialize<StrictModePayload>(message.Payload, JsonOptions); }
                        catch (JsonException) { }
                        bool strictEnabled = strictPayload is not null ? strictPayload.Enabled :
                            bool.TryParse(message.Payload, out var raw) && raw;
                        var cfg = _store.Load();
                        cfg.Settings.StrictMode = strictEnabled;
                        _store.Save(cfg);
                        _logger.LogInformation("StrictMode = {Value}", strictEnabled);

                        if (!strictEnabled)
                        {
                            var removedCount = _store.RemoveRemovedEntriesByReason("LockdownBlocked");
                            if (removedCount > 0)
                                _logger.LogInformation("StrictMode выключен: удалено {Count} записей LockdownBlocked из списка бэкапа", removedCount);
                        }

                        response.Type = "Success";
                        break;
                    }

                case "SetLanguage":
                    {
                        var lang = (message.Payload?.Trim().ToLowerInvariant().Trim('"')) ?? "ru";
                        if (lang == "ru" || lang == "en")
                        {
                            var cfg = _store.Load();
                            cfg.Language = lang;
                            _store.Save(cfg);
                            _aiRating.UpdateUiLang(lang);
                            _logger.LogInformation("Язык интерфейса синхронизирован через pipe: {Lang}", lang);
                        }

                        response.Type = "Success";
                        break;
                    }

                case "SetRemoteNotificationConfig":
                    {
                        var remotePayload = JsonSerializer.Deserialize<RemoteNotificationConfigPayload>(message.Payload, JsonOptions);
                        if (remotePayload != null)
                        {
                            var cfg = _store.Load();
                            cfg.Settings.TelegramEnabled = remotePayload.TelegramEnabled;
                            cfg.Settings.TelegramBotToken = remotePayload.TelegramBotToken;
                            cfg.Settings.TelegramChatId = remotePayload.TelegramChatId;
                            cfg.Settings.DiscordWebhookEnabled = remotePayload.DiscordWebhookEnabled;
                            cfg.Settings.DiscordWebhookUrl = remotePayload.DiscordWebhookUrl;
                            cfg.Settings.RemoteNotifyOnNewEntry = remotePayload.RemoteNotifyOnNewEntry;
                            cfg.Settings.RemoteNotifyOnThreat = remotePayload.RemoteNotifyOnThreat;
                            cfg.Settings.RemoteNotifyOnBlocked = remotePayload.RemoteNotifyOnBlocked;
                            _store.Save(cfg);
                            _logger.LogInformation("Удалённые уведомления обновлены: Telegram={Tg}, Discord={Dc}",
                                cfg.Settings.TelegramEnabled, cfg.Settings.DiscordWebhookEnabled);
                        }

                        response.Type = "Success";
                        break;
                    }

                case "TestRemoteNotification":
                    {
                        var testPayload = JsonSerializer.Deserialize<TestRemoteNotificationPayload>(message.Payload, JsonOptions);
                        var channel = testPayload?.Channel ?? "all";
                        var tResult = await _remoteNotifications.TestChannelAsync(channel);
                        response.Type = "TestRemoteNotificationResponse";
                        response.Payload = JsonSerializer.Serialize(new TestRemoteNotificationResultPayload(tResult.success, tResult.message), JsonOptions);
                        break;
                    }

                case "ReRateEntry":
                    {
                        var reRateId = JsonSerializer.Deserialize<string>(message.Payload, JsonOptions);
                        StartupEntry? entryToReRate = null;
                        if (reRateId != null)
                        {
                            var reCfg = _store.Load();
                            _aiRating.UpdateUiLang(reCfg.Language);
                            entryToReRate = reCfg.Entries.Find(e => e.Id == reRateId);
                            if (entryToReRate != null)
                            {
                                _ratingsCache.Remove(entryToReRate);
                                _logger.LogInformation("ReRateEntry: очищен кеш для {Name} (Lang={Lang}), запускаю принудительный расчет AI", entryToReRate.Name, reCfg.Language);
                                await _aiRating.ForceFetchRatingAsync(entryToReRate);
                                NotifyExternalEntriesChanged();
                                var configRelookup = _store.Load();
                                entryToReRate = configRelookup.Entries.Find(e => e.Id == reRateId) ?? entryToReRate;
                            }
                        }
                        response.Type = "Success";
                        if (entryToReRate != null)
                        {
                            response.Payload = JsonSerializer.Serialize(entryToReRate, JsonOptions);
                        }
                        break;
                    }

                case "SetUserRating":
                    {
                        var req = JsonSerializer.Deserialize<SetUserRatingRequest>(message.Payload, JsonOptions);
                        StartupEntry? entryToRate = null;
                        if (req != null && !string.IsNullOrWhiteSpace(req.EntryId))
                        {
                            var cfg = _store.Load();
                            entryToRate = cfg.Entries.Find(e => e.Id == req.EntryId);
                            if (entryToRate != null)
                            {
                                if (req.ResetToAi)
                                {
                                    entryToRate.IsUserRating = false;
                                    _ratingsCache.Remove(entryToRate);
                                    _logger.LogInformation("SetUserRating: сброс к AI-оценке для {Name}", entryToRate.Name);
                                    await _aiRating.ForceFetchRatingAsync(entryToRate);
                                }
                                else
                                {
                                    var clampedStars = Math.Clamp(req.Stars, 1, 5);
                                    int score = clampedStars switch
                                    {
                                        5 => 1,
                                        4 => 3,
                                        3 => 5,
                                        2 => 7,
                                        _ => 10
                                    };
                                    entryToRate.IsUserRating = true;
                                    entryToRate.AiRating = score;
                                    entryToRate.AiCategory = "Пользовательская оценка (Ручная)";
                                    entryToRate.AiRisk = clampedStars switch
                                    {
                                        5 => "Минимальный (доверенный скрипт/приложение)",
                                        4 => "Низкий",
                                        3 => "Умеренный",
                                        2 => "Повышенный",
                                        _ => "Высокий"
                                    };
                                    entryToRate.AiRecommendation = $"Пользователь вручную установил рейтинг: {clampedStars} из 5 звёзд.";

                                    _ratingsCache.Set(entryToRate, new StartupRating
                                    {
                                        Score = score,
                                        Category = entryToRate.AiCategory,
                                        Risk = entryToRate.AiRisk,
                                        Recommendation = entryToRate.AiRecommendation
                                    });
                                    _logger.LogInformation("SetUserRating: установлена ручная оценка {Stars}★ (score {Score}) для {Name}", clampedStars, score, entryToRate.Name);
                                }

                                NotifyExternalEntriesChanged();
                                var configRelookup = _store.Load();
                                entryToRate = configRelookup.Entries.Find(e => e.Id == req.EntryId) ?? entryToRate;
                            }
                        }
                        response.Type = "SetUserRatingResponse";
                        if (entryToRate != null)
                            response.Payload = JsonSerializer.Serialize(entryToRate, JsonOptions);
                        break;
                    }

                case "SubscribeProcessMetrics":
                    _metricsTracker.Subscribe();
                    response.Type = "Success";
                    break;

                case "UnsubscribeProcessMetrics":
                    _metricsTracker.Unsubscribe();
                    response.Type = "Success";
                    break;

                case "GetProcesses":
                    var processesSnapshot = _metricsTracker.CaptureSnapshot();
                    response.Type = "ProcessesSnapshot";
                    response.Payload = JsonSerializer.Serialize(processesSnapshot, JsonOptions);
                    break;

                case "KillProcessById":
                    {
                        var payload = JsonSerializer.Deserialize<KillProcessPayload>(message.Payload, JsonOptions);
                        if (payload == null) break;

                        var procName = payload.ProcessName ?? "";
                        if (EntryOperations.IsProtectedProcessName(procName))
                        {
                            response.Type = "Error";
                            response.Payload = JsonSerializer.Serialize(
                                new ProcessActionResultPayload(false, $"Процесс {procName} является системным и защищён от завершения.", payload.ProcessId),
                                JsonOptions);
                            break;
                        }

                        try
                        {
                            using var process = System.Diagnostics.Process.GetProcessById(payload.ProcessId);

                            if (EntryOperations.IsProtectedProcessName(process.ProcessName))
                            {
                                response.Type = "Error";
                                response.Payload = JsonSerializer.Serialize(
                                    new ProcessActionResultPayload(false, $"Процесс {process.ProcessName} является системным и защищён от завершения.", payload.ProcessId),
                                    JsonOptions);
                                break;
                            }

                            process.Kill(entireProcessTree: true);
                            _logger.LogInformation("Процесс {Name} (PID {Pid}) успешно завершён по запросу из Диспетчера задач", process.ProcessName, payload.ProcessId);
                            response.Type = "ProcessActionResponse";
                            response.Payload = JsonSerializer.Serialize(
                                new ProcessActionResultPayload(true, $"Процесс {process.ProcessName} (PID {payload.ProcessId}) успешно завершён.", payload.ProcessId),
                                JsonOptions);
                        }
                        catch (ArgumentException)
                        {
                            response.Type = "ProcessActionResponse";
                            response.Payload = JsonSerializer.Serialize(
                                new ProcessActionResultPayload(true, $"Процесс (PID {payload.ProcessId}) уже завершён.", payload.ProcessId),
                                JsonOptions);
                        }
                        catch (Exception ex)
                        {
                            _logger.LogError(ex, "Ошибка при завершении процесса PID {Pid}", payload.ProcessId);
                            response.Type = "Error";
                            response.Payload = JsonSerializer.Serialize(
                                new ProcessActionResultPayload(false, $"Не удалось завершить процесс: {ex.Message}", payload.ProcessId),
                                JsonOptions);
                        }
                        break;
                    }

                case "SuspendProcess":
                    {
                        var payload = JsonSerializer.Deserialize<SuspendProcessPayload>(message.Payload, JsonOptions);
                        if (payload == null) break;

                        var (success, resultMsg) = EntryOperations.SuspendProcess(payload.ProcessId, payload.ProcessName);
                        if (success)
                        {
                            _logger.LogInformation("Процесс {Name} (PID {Pid}) приостановлен", payload.ProcessName, payload.ProcessId);
                            response.Type = "ProcessActionResponse";
                            response.Payload = JsonSerializer.Serialize(
                                new ProcessActionResultPayload(true, resultMsg, payload.ProcessId),
                                JsonOptions);
                        }
                        else
                        {
                            response.Type = "Error";
                            response.Payload = JsonSerializer.Serialize(
                                new ProcessActionResultPayload(false, resultMsg, payload.ProcessId),
                                JsonOptions);
                        }
                        break;
                    }

                case "ResumeProcess":
                    {
                        var payload = JsonSerializer.Deserialize<ResumeProcessPayload>(message.Payload, JsonOptions);
                        if (payload == null) break;

                        var (success, resultMsg) = EntryOperations.ResumeProcess(payload.ProcessId, payload.ProcessName);
                        if (success)
                        {
                            _logger.LogInformation("Процесс {Name} (PID {Pid}) возобновлен", payload.ProcessName, payload.ProcessId);
                            response.Type = "ProcessActionResponse";
                            response.Payload = JsonSerializer.Serialize(
                                new ProcessActionResultPayload(true, resultMsg, payload.ProcessId),
                                JsonOptions);
                        }
                        else
                        {
                            response.Type = "Error";
                            response.Payload = JsonSerializer.Serialize(
                                new ProcessActionResultPayload(false, resultMsg, payload.ProcessId),
                                JsonOptions);
                        }
                        break;
                    }

                case "BlockProcess":
                    {
                        var payload = JsonSerializer.Deserialize<BlockProcessPayload>(message.Payload, JsonOptions);
                        if (payload == null) break;

                        var procName = payload.ProcessName ?? "";
                        if (EntryOperations.IsProtectedProcessName(procName) ||
                            (!string.IsNullOrEmpty(payload.FilePath) && EntryOperations.IsProtectedProcessName(payload.FilePath)))
                        {
                            response.Type = "Error";
                            response.Payload = JsonSerializer.Serialize(
                                new ProcessActionResultPayload(false, $"Процесс {procName} является системным и защищён от блокировки.", payload.ProcessId),
                                JsonOptions);
                            break;
                        }

                        var blockValue = !string.IsNullOrWhiteSpace(payload.FilePath) ? payload.FilePath : $"{procName}.exe";
                        var blockRule = new BlacklistRule
                        {
                            Id = Guid.NewGuid().ToString("N"),
                            Value = blockValue,
                            MatchType = BlacklistMatchType.FilePath,
                            Action = BlacklistAction.KillProcess,
                            Comment = $"Заблокировано из Диспетчера задач ({procName})"
                        };

                        var config = _store.Load();
                        config.Blacklist.Add(blockRule);
                        _store.Save(config);
                        NotifyExternalEntriesChanged();
                        _store.AddHistory(new HistoryEntry { ChangeType = "BlacklistAdded", EntryName = blockRule.Value, EntryPath = payload.FilePath ?? "", Action = "BlockedFromTaskManager" });
                        ReapplyBlacklist(blockRule);

                        try
                        {
                            if (payload.ProcessId > 0)
                            {
                                using var p = System.Diagnostics.Process.GetProcessById(payload.ProcessId);
                                p.Kill(true);
                            }
                        }
                        catch { }

                        var updatedConfig = _store.Load();
                        _linker.UpdateIndex(updatedConfig.Entries);

                        response.Type = "ProcessActionResponse";
                        response.Payload = JsonSerializer.Serialize(
                            new ProcessActionResultPayload(true, $"Процесс {procName} заблокирован в Чёрном списке и завершён.", payload.ProcessId),
                            JsonOptions);
                        break;
                    }

                case "SetDelayedEntry":
                    {
                        var payload = JsonSerializer.Deserialize<SetDelayedEntryPayload>(message.Payload, JsonOptions);
                        if (payload == null) break;

                        var (success, err) = _delayedStartup.SetDelayed(payload.EntryId, payload.DelaySeconds);
                        if (success) NotifyExternalEntriesChanged();
                        response.Type = success ? "Success" : "Error";
                        response.Payload = err ?? "";
                        break;
                    }

                case "CancelDelayedEntry":
                    {
                        var payload = JsonSerializer.Deserialize<CancelDelayedEntryPayload>(message.Payload, JsonOptions);
                        if (payload == null) break;

                        var (success, err) = _delayedStartup.CancelDelayed(payload.EntryId);
                        if (success) NotifyExternalEntriesChanged();
                        response.Type = success ? "Success" : "Error";
                        response.Payload = err ?? "";
                        break;
                    }

                case "LaunchDelayedEntry":
                    {
                        var payload = JsonSerializer.Deserialize<LaunchDelayedEntryPayload>(message.Payload, JsonOptions);
                        if (payload == null) break;

                        var (success, err) = _delayedStartup.LaunchNow(payload.EntryId);
                        if (success) NotifyExternalEntriesChanged();
                        response.Type = success ? "Success" : "Error";
                        response.Payload = err;
                        break;
                    }

                case "CreateSnapshot":
                    {
                        var payload = JsonSerializer.Deserialize<CreateSnapshotPayload>(message.Payload, JsonOptions);
                        var snapshot = _snapshotManager.CreateSnapshot(payload?.Name, payload?.Description);
                        response.Type = "Success";
                        response.Payload = JsonSerializer.Serialize(snapshot, JsonOptions);
                        break;
                    }

                case "GetSnapshots":
                    {
                        var snapshots = _snapshotManager.GetSnapshots();
                        response.Type = "Success";
                        response.Payload = JsonSerializer.Serialize(snapshots, JsonOptions);
                        break;
                    }

                case "DeleteSnapshot":
                    {
                        var payload = JsonSerializer.Deserialize<DeleteSnapshotPayload>(message.Payload, JsonOptions);
                        if (payload == null) break;

                        var success = _snapshotManager.DeleteSnapshot(payload.SnapshotId);
                        response.Type = success ? "Success" : "Error";
                        response.Payload = success ? "Снимок удален" : "Не удалось удалить снимок";
                        break;
                    }

                case "CompareSnapshot":
                    {
                        var payload = JsonSerializer.Deserialize<CompareSnapshotPayload>(message.Payload, JsonOptions);
                        if (payload == null) break;

                        var (success, error, result) = _snapshotManager.CompareWithSnapshot(payload.SnapshotId);
                        if (success && result != null)
                        {
                            response.Type = "Success";
                            response.Payload = JsonSerializer.Serialize(result, JsonOptions);
                        }
                        else
                        {
                            response.Type = "Error";
                            response.Payload = error ?? "Снимок не найден";
                        }
                        break;
                    }

                case "GetBootTimeReport":
                    {
                        var report = _bootTimeService.GetReport();
                        response.Type = "Success";
                        response.Payload = JsonSerializer.Serialize(report, JsonOptions);
                        break;
                    }

                case "PauseMonitoring":
                    _coordinator.SetPaused(true);
                    _logger.LogInformation("Глобальный мониторинг ПРИОСТАНОВЛЕН по запросу UI");
                    response.Type = "Success";
                    break;

                case "ResumeMonitoring":
                    _coordinator.SetPaused(false);
                    _logger.LogInformation("Глобальный мониторинг ВОЗОБНОВЛЕН по запросу UI");

                    // Сразу запускаем догоняющее сканирование
                    _ = Task.Run(() => TriggerCatchUpScan());

                    response.Type = "Success";
                    break;

                case "GetMonitoringState":
                    response.Type = "MonitoringStateResponse";
                    response.Payload = JsonSerializer.Serialize(new StartupMonitor.Shared.Models.MonitoringStatePayload(_coordinator.IsPaused), JsonOptions);
                    break;

                case "GetServiceInfo":
                    {
                        var curProc = System.Diagnostics.Process.GetCurrentProcess();
                        var version = typeof(PipeServer).Assembly.GetName().Version?.ToString(3) ?? "1.0.25";
                        var uptime = DateTime.Now - curProc.StartTime;
                        var payload = new ServiceInfoPayload(
                            Environment.ProcessId,
                            version,
                            "Running",
                            curProc.StartTime,
                            uptime,
                            _coordinator.IsPaused
                        );
                        response.Type = "ServiceInfoResponse";
                        response.Payload = JsonSerializer.Serialize(payload, JsonOptions);
                        break;
                    }

                case "GetProcessNetworkConnections":
                    {
                        int procId = -1;
                        if (!string.IsNullOrWhiteSpace(message.Payload))
                        {
                            if (int.TryParse(message.Payload, out var parsedId))
                            {
                                procId = parsedId;
                            }
                            else
                            {
                                try
                                {
                                    using var doc = System.Text.Json.JsonDocument.Parse(message.Payload);
                                    if (doc.RootElement.TryGetProperty("processId", out var pidInt) || doc.RootElement.TryGetProperty("ProcessId", out pidInt))
                                    {
                                        procId = pidInt.GetInt32();
                                    }
                                }
                                catch { }
                            }
                        }

                        var sockets = _metricsTracker.GetProcessSockets(procId);

                        response.Type = "ProcessNetworkConnectionsResponse";
                        response.Payload = JsonSerializer.Serialize(sockets, JsonOptions);
                        break;
                    }

                case "GetProcessModules":
                    {
                        int targetId = -1;
                        bool includeHandles = true;

                        if (!string.IsNullOrWhiteSpace(message.Payload))
                        {
                            // Поддержка двух форматов: просто число или объект с параметрами
                            if (int.TryParse(message.Payload, out var parsedId))
                            {
                                targetId = parsedId;
                            }
                            else
                            {
                                try
                                {
                                    using var doc = System.Text.Json.JsonDocument.Parse(message.Payload);
                                    if (doc.RootElement.TryGetProperty("processId", out var pidInt) || doc.RootElement.TryGetProperty("ProcessId", out pidInt))
                                    {
                                        targetId = pidInt.GetInt32();
                                    }
                                    if (doc.RootElement.TryGetProperty("includeHandles", out var handlesBool) || doc.RootElement.TryGetProperty("IncludeHandles", out handlesBool))
                                    {
                                        includeHandles = handlesBool.GetBoolean();
                                    }
                                }
                                catch { }
                            }
                        }

                        var result = _processInspector.InspectProcess(targetId, includeHandles);
                        response.Type = "ProcessModulesResponse";
                        response.Payload = JsonSerializer.Serialize(result, JsonOptions);
                        break;
                    }

                case "SetKasperskyConfig":
                    {
                        var kaspPayload = JsonSerializer.Deserialize<KasperskyConfigDto>(message.Payload, JsonOptions);
                        if (kaspPayload != null)
                        {
                            var cfg = _store.Load();
                            cfg.Settings.KasperskyEnabled = kaspPayload.Enabled;
                            if (!string.IsNullOrWhiteSpace(kaspPayload.ApiKey)) cfg.Settings.KasperskyApiKey = kaspPayload.ApiKey.Trim();
                            if (!string.IsNullOrWhiteSpace(kaspPayload.ApiUrl)) cfg.Settings.KasperskyApiUrl = kaspPayload.ApiUrl.Trim();
                            _store.Save(cfg);
                            _logger.LogInformation("Kaspersky конфигурация обновлена: Enabled={Enabled}, Url={Url}", cfg.Settings.KasperskyEnabled, cfg.Settings.KasperskyApiUrl);
                        }
                        response.Type = "Success";
                        break;
                    }

                case "SetAutoGuardConfig":
                    {
                        var payload = JsonSerializer.Deserialize<AutoGuardConfigPayload>(message.Payload, JsonOptions);
                        if (payload != null)
                        {
                            var cfg = _store.Load();
                            cfg.Settings.AutoGuardMode = payload.Mode ?? "AuditOnly";
                            cfg.Settings.GuardBlockTempPath = payload.BlockTempPath;
                            cfg.Settings.GuardBlockUnsigned = payload.BlockUnsigned;
                            cfg.Settings.GuardBlockScripts = payload.BlockScripts;
                            cfg.Settings.GuardBlockDangerousCli = payload.BlockDangerousCli;
                            cfg.Settings.GuardBlockNewServices = payload.BlockNewServices;
                            _store.Save(cfg);
                            _logger.LogInformation("Auto-Guards конфигурация обновлена: Mode={Mode}, Temp={Temp}, Unsigned={Unsigned}, Scripts={Scripts}, DangerousCli={Cli}, Services={Services}",
                                cfg.Settings.AutoGuardMode, cfg.Settings.GuardBlockTempPath, cfg.Settings.GuardBlockUnsigned, cfg.Settings.GuardBlockScripts, cfg.Settings.GuardBlockDangerousCli, cfg.Settings.GuardBlockNewServices);
                        }
                        NotifyExternalEntriesChanged();
                        response.Type = "Success";
                        break;
                    }

                case "TestKasperskyConnection":
                    {
                        var kaspPayload = JsonSerializer.Deserialize<KasperskyConfigDto>(message.Payload, JsonOptions);
                        var testKey = kaspPayload?.ApiKey;
                        var testUrl = kaspPayload?.ApiUrl;
                        if (string.IsNullOrWhiteSpace(testKey))
                        {
                            var cfg = _store.Load();
                            testKey = cfg.Settings.KasperskyApiKey;
                            testUrl = string.IsNullOrWhiteSpace(testUrl) ? cfg.Settings.KasperskyApiUrl : testUrl;
                        }
                        var kaspResult = await _kaspersky.TestConnectionAsync(testKey ?? "", testUrl);
                        response.Type = "TestKasperskyConnectionResponse";
                        response.Payload = JsonSerializer.Serialize(kaspResult, JsonOptions);
                        break;
                    }

                case "ScanKasperskyEntry":
                    {
                        var entryId = JsonSerializer.Deserialize<string>(message.Payload, JsonOptions) ?? message.Payload.Trim('"');
                        var cfg = _store.Load();
                        var entry = cfg.Entries.Find(e => e.Id == entryId);
                        if (entry != null)
                        {
                            await _kaspersky.ScanEntryAsync(entry);
                            NotifyExternalEntriesChanged();
                            var updatedCfg = _store.Load();
                            var updatedEntry = updatedCfg.Entries.Find(e => e.Id == entryId) ?? entry;
                            response.Type = "ScanKasperskyEntryResponse";
                            response.Payload = JsonSerializer.Serialize(updatedEntry, JsonOptions);
                        }
                        else
                        {
                            response.Type = "Error";
                            response.Payload = "Запись не найдена";
                        }
                        break;
                    }

                case "ShutdownService":
                    _logger.LogInformation("Получен запрос на остановку службы от UI (ShutdownService)");
                    response.Type = "Success";
                    // Планируем остановку через короткую задержку, чтобы успел отправиться ответ
                    _ = Task.Run(async () =>
                    {
                        try { await Task.Delay(200); } catch { }
                        try { _lifetime.StopApplication(); } catch { }
                    });
                    break;

                case "CheckForUpdates":
                    {
                        string? clientVersion = null;
                        DateTime? clientDate = null;
                        if (!string.IsNullOrWhiteSpace(message.Payload))
                        {
                            try
                            {
                                var req = JsonSerializer.Deserialize<CheckForUpdatesRequest>(message.Payload, JsonOptions);
                                clientVersion = req?.ClientVersion;
                                clientDate = req?.ClientBuildDateUtc;
                            }
                            catch { }
                        }
                        var checkResult = await _updateService.CheckForUpdatesAsync(true, CancellationToken.None, clientVersion, clientDate);
                        response.Type = "CheckForUpdatesResponse";
                        response.Payload = System.Text.Json.JsonSerializer.Serialize(checkResult, JsonOptions);
                        break;
                    }

                case "DownloadUpdate":
                    _ = Task.Run(async () =>
                    {
                        await _updateService.DownloadUpdateAsync(progressInfo =>
                        {
                            _notifications.Enqueue(new StartupMonitor.Shared.Models.PipeMessage
                            {
                                Type = "DownloadUpdateProgress",
                                Payload = System.Text.Json.JsonSerializer.Serialize(progressInfo, JsonOptions)
                            });
                        }, CancellationToken.None);
                    });
                    response.Type = "Success";
                    break;

                case "InstallUpdate":
                    var (installStarted, errorMsg) = _updateService.InstallUpdate();
                    response.Type = "InstallUpdateResponse";
                    response.Payload = System.Text.Json.JsonSerializer.Serialize(new { success = installStarted, error = errorMsg }, JsonOptions);
                    break;

                case "GetUpdateStatus":
                    var updateStatus = _updateService.GetProgress();
                    response.Type = "UpdateStatusResponse";
                    response.Payload = System.Text.Json.JsonSerializer.Serialize(updateStatus, JsonOptions);
                    break;

                case "SetUpdateSettings":
                    {
                        var payload = JsonSerializer.Deserialize<UpdateSettingsPayload>(message.Payload, JsonOptions);
                        if (payload != null)
                        {
                            var cfg = _store.Load();
                            cfg.Settings.AutoCheckUpdates = payload.AutoCheckUpdates;
                            cfg.Settings.AutoDownloadUpdates = payload.AutoDownloadUpdates;
                            if (payload.SkippedUpdateVersion != null)
                            {
                                cfg.Settings.SkippedUpdateVersion = payload.SkippedUpdateVersion;
                            }
                            _store.Save(cfg);
                            _logger.LogInformation(
                                "Update settings saved: AutoCheck={AutoCheck}, AutoDownload={AutoDownload}, Skipped={Skipped}",
                                payload.AutoCheckUpdates, payload.AutoDownloadUpdates, payload.SkippedUpdateVersion);
                        }
                        response.Type = "Success";
                        break;
                    }

                case "GetFirewallStatus":
                    try
                    {
                        var status = _firewallService.GetStatus();
                        response.Type = "GetFirewallStatusResponse";
                        response.Payload = System.Text.Json.JsonSerializer.Serialize(status, JsonOptions);
                    }
                    catch (Exception ex)
                    {
                        response.Type = "FirewallOperationResponse";
                        response.Payload = System.Text.Json.JsonSerializer.Serialize(
                            StartupMonitor.Shared.Models.Firewall.FirewallOperationResult.Fail($"Ошибка получения статуса брандмауэра: {ex.Message}"),
                            JsonOptions);
                    }
                    break;

                case "BlockIp":
                    try
                    {
                        var request = JsonSerializer.Deserialize<StartupMonitor.Shared.Models.Firewall.BlockIpRequest>(message.Payload, JsonOptions);
                        if (request == null)
                        {
                            // Попробуем совместимость с BlockIpPayload
                            var legacyPayload = JsonSerializer.Deserialize<StartupMonitor.Shared.Models.BlockIpPayload>(message.Payload, JsonOptions);
                            if (legacyPayload != null)
                            {
                                request = new StartupMonitor.Shared.Models.Firewall.BlockIpRequest
                                {
                                    Ip = legacyPayload.Ip,
                                    Direction = legacyPayload.Direction,
                                    Aggregated = legacyPayload.Aggregated,
                                    Reason = legacyPayload.Reason,
                                    BanDurationMinutes = legacyPayload.BanDurationMinutes
                                };
                            }
                        }

                        if (request == null || string.IsNullOrWhiteSpace(request.Ip))
                        {
                            response.Type = "FirewallOperationResponse";
                            response.Payload = System.Text.Json.JsonSerializer.Serialize(
                                StartupMonitor.Shared.Models.Firewall.FirewallOperationResult.Fail("Не указан IP-адрес для блокировки."),
                                JsonOptions);
                            break;
                        }

                        var result = _firewallService.BlockIp(request);
                        if (result.Success && request.BanDurationMinutes > 0)
                            _portDefenderService?.AddTimedBan(request, result.RuleName);
                        response.Type = "FirewallOperationResponse";
                        response.Payload = System.Text.Json.JsonSerializer.Serialize(result, JsonOptions);
                    }
                    catch (Exception ex)
                    {
                        response.Type = "FirewallOperationResponse";
                        response.Payload = System.Text.Json.JsonSerializer.Serialize(
                            StartupMonitor.Shared.Models.Firewall.FirewallOperationResult.Fail(ex.Message),
                            JsonOptions);
                    }
                    break;

                case "UnblockIp":
                    try
                    {
                        var request = JsonSerializer.Deserialize<StartupMonitor.Shared.Models.Firewall.UnblockIpRequest>(message.Payload, JsonOptions);
                        if (request == null)
                        {
                            // Совместимость с UnblockIpPayload
                            var legacyPayload = JsonSerializer.Deserialize<StartupMonitor.Shared.Models.UnblockIpPayload>(message.Payload, JsonOptions);
                            if (legacyPayload != null)
                            {
                                request = new StartupMonitor.Shared.Models.Firewall.UnblockIpRequest
                                {
                                    Ip = legacyPayload.Ip,
                                    Direction = legacyPayload.Direction
                                };
                            }
                        }

                        if (request == null || string.IsNullOrWhiteSpace(request.Ip))
                        {
                            response.Type = "FirewallOperationResponse";
                            response.Payload = System.Text.Json.JsonSerializer.Serialize(
                                StartupMonitor.Shared.Models.Firewall.FirewallOperationResult.Fail("Не указан IP-адрес для разблокировки."),
                                JsonOptions);
                            break;
                        }

                        var result = _firewallService.UnblockIp(request);
                        _portDefenderService?.UnbanIp(request.Ip);
                        response.Type = "FirewallOperationResponse";
                        response.Payload = System.Text.Json.JsonSerializer.Serialize(result, JsonOptions);
                    }
                    catch (Exception ex)
                    {
                        response.Type = "FirewallOperationResponse";
                        response.Payload = System.Text.Json.JsonSerializer.Serialize(
                            StartupMonitor.Shared.Models.Firewall.FirewallOperationResult.Fail(ex.Message),
                            JsonOptions);
                    }
                    break;

                case "BlockPort":
                    try
                    {
                        var request = JsonSerializer.Deserialize<StartupMonitor.Shared.Models.Firewall.BlockPortRequest>(message.Payload, JsonOptions);
                        if (request == null)
                        {
                            // Совместимость с BlockPortPayload
                            var legacyPayload = JsonSerializer.Deserialize<StartupMonitor.Shared.Models.BlockPortPayload>(message.Payload, JsonOptions);
                            if (legacyPayload != null)
                            {
                                request = new StartupMonitor.Shared.Models.Firewall.BlockPortRequest
                                {
                                    Port = legacyPayload.Port,
                                    Protocol = legacyPayload.Protocol,
                                    Direction = legacyPayload.Direction,
                                    ApplicationPath = legacyPayload.ApplicationPath,
                                    Reason = legacyPayload.Reason
                                };
                            }
                        }

                        if (request == null || request.Port <= 0)
                        {
                            response.Type = "FirewallOperationResponse";
                            response.Payload = System.Text.Json.JsonSerializer.Serialize(
                                StartupMonitor.Shared.Models.Firewall.FirewallOperationResult.Fail("Некорректный номер порта для блокировки."),
                                JsonOptions);
                            break;
                        }

                        var result = _firewallService.BlockPort(request);
                        response.Type = "FirewallOperationResponse";
                        response.Payload = System.Text.Json.JsonSerializer.Serialize(result, JsonOptions);
                    }
                    catch (Exception ex)
                    {
                        response.Type = "FirewallOperationResponse";
                        response.Payload = System.Text.Json.JsonSerializer.Serialize(
                            StartupMonitor.Shared.Models.Firewall.FirewallOperationResult.Fail(ex.Message),
                            JsonOptions);
                    }
                    break;

                case "UnblockPort":
                    try
                    {
                        var request = JsonSerializer.Deserialize<StartupMonitor.Shared.Models.Firewall.UnblockPortRequest>(message.Payload, JsonOptions);
                        if (request == null)
                        {
                            // Совместимость с UnblockPortPayload
                            var legacyPayload = JsonSerializer.Deserialize<StartupMonitor.Shared.Models.UnblockPortPayload>(message.Payload, JsonOptions);
                            if (legacyPayload != null)
                            {
                                request = new StartupMonitor.Shared.Models.Firewall.UnblockPortRequest
                                {
                                    Port = legacyPayload.Port,
                                    Protocol = legacyPayload.Protocol,
                                    Direction = legacyPayload.Direction,
                                    ApplicationPath = legacyPayload.ApplicationPath
                                };
                            }
                        }

                        if (request == null || request.Port <= 0)
                        {
                            response.Type = "FirewallOperationResponse";
                            response.Payload = System.Text.Json.JsonSerializer.Serialize(
                                StartupMonitor.Shared.Models.Firewall.FirewallOperationResult.Fail("Некорректный номер порта для разблокировки."),
                                JsonOptions);
                            break;
                        }

                        var result = _firewallService.UnblockPort(request);
                        response.Type = "FirewallOperationResponse";
                        response.Payload = System.Text.Json.JsonSerializer.Serialize(result, JsonOptions);
                    }
                    catch (Exception ex)
                    {
                        response.Type = "FirewallOperationResponse";
                        response.Payload = System.Text.Json.JsonSerializer.Serialize(
                            StartupMonitor.Shared.Models.Firewall.FirewallOperationResult.Fail(ex.Message),
                            JsonOptions);
                    }
                    break;

                case "GetPortDefenderConfig":
                    try
                    {
                        var cfg = _portDefenderService?.GetConfig()
                            ?? _store.Load().Settings.PortDefender
                            ?? new StartupMonitor.Shared.Models.Firewall.PortDefenderConfigDto();
                        response.Type = "GetPortDefenderConfig";
                        response.Payload = System.Text.Json.JsonSerializer.Serialize(cfg, JsonOptions);
                    }
                    catch (Exception ex)
                    {
                        response.Type = "FirewallOperationResponse";
                        response.Payload = System.Text.Json.JsonSerializer.Serialize(
                            StartupMonitor.Shared.Models.Firewall.FirewallOperationResult.Fail(ex.Message),
                            JsonOptions);
                    }
                    break;

                case "SetPortDefenderConfig":
                    try
                    {
                        var newCfg = JsonSerializer.Deserialize<StartupMonitor.Shared.Models.Firewall.PortDefenderConfigDto>(message.Payload, JsonOptions);
                        if (newCfg != null)
                        {
                            if (_portDefenderService != null)
                            {
                                _portDefenderService.SaveConfig(newCfg);
                            }
                            else
                            {
                                var cfg = _store.Load();
                                cfg.Settings.PortDefender = newCfg;
                                _store.Save(cfg);
                            }
                            response.Type = "Success";
                            response.Payload = System.Text.Json.JsonSerializer.Serialize(
                                StartupMonitor.Shared.Models.Firewall.FirewallOperationResult.Ok("Конфигурация Port Defender успешно сохранена."),
                                JsonOptions);
                        }
                        else
                        {
                            response.Type = "FirewallOperationResponse";
                            response.Payload = System.Text.Json.JsonSerializer.Serialize(
                                StartupMonitor.Shared.Models.Firewall.FirewallOperationResult.Fail("Некорректная конфигурация PortDefenderConfigDto."),
                                JsonOptions);
                        }
                    }
                    catch (Exception ex)
                    {
                        _logger.LogError(ex, "Pipe: Ошибка сохранения конфигурации Port Defender: {Message}", ex.Message);
                        response.Type = "FirewallOperationResponse";
                        response.Payload = System.Text.Json.JsonSerializer.Serialize(
                            StartupMonitor.Shared.Models.Firewall.FirewallOperationResult.Fail(ex.Message),
                            JsonOptions);
                    }
                    break;

                case "GetActiveBans":
                    try
                    {
                        var bans = _portDefenderService?.GetActiveBans() ?? new List<StartupMonitor.Shared.Models.Firewall.ActiveBanDto>();
                        response.Type = "ActiveBansResponse";
                        response.Payload = System.Text.Json.JsonSerializer.Serialize(bans, JsonOptions);
                    }
                    catch (Exception ex)
                    {
                        response.Type = "FirewallOperationResponse";
                        response.Payload = System.Text.Json.JsonSerializer.Serialize(
                            StartupMonitor.Shared.Models.Firewall.FirewallOperationResult.Fail(ex.Message),
                            JsonOptions);
                    }
                    break;

                case "ClearAllBans":
                    try
                    {
                        if (_portDefenderService != null)
                        {
                            var removed = _portDefenderService.ClearAllBans();
                            response.Type = "Success";
                            response.Payload = System.Text.Json.JsonSerializer.Serialize(
                                StartupMonitor.Shared.Models.Firewall.FirewallOperationResult.Ok($"Снято банов: {removed}"),
                                JsonOptions);
                        }
                        else
                        {
                            response.Type = "Success";
                            response.Payload = System.Text.Json.JsonSerializer.Serialize(
                                StartupMonitor.Shared.Models.Firewall.FirewallOperationResult.Ok("Служба Port Defender не активна."),
                                JsonOptions);
                        }
                    }
                    catch (Exception ex)
                    {
                        response.Type = "FirewallOperationResponse";
                        response.Payload = System.Text.Json.JsonSerializer.Serialize(
                            StartupMonitor.Shared.Models.Firewall.FirewallOperationResult.Fail(ex.Message),
                            JsonOptions);
                    }
                    break;

                case "GetAllFirewallRules":
                    try
                    {
                        var rules = _firewallService.GetAllRules();
                        response.Type = "GetAllFirewallRulesResponse";
                        response.Payload = System.Text.Json.JsonSerializer.Serialize(
                            new StartupMonitor.Shared.Models.FirewallRulesPayload(rules.ToList()),
                            JsonOptions);
                    }
                    catch (Exception ex)
                    {
                        response.Type = "FirewallOperationResponse";
                        response.Payload = System.Text.Json.JsonSerializer.Serialize(
                            StartupMonitor.Shared.Models.Firewall.FirewallOperationResult.Fail(ex.Message),
                            JsonOptions);
                    }
                    break;

                case "CreateFirewallRule":
                    try
                    {
                        StartupMonitor.Shared.Models.Firewall.FirewallRuleDto? rule = null;
                        // Совместимость двух DTO запроса:
                        // 1) { "rule": { ...FirewallRuleDto... } }   — от CreateRulePayload / CreateRuleRequest
                        // 2) { "Name": "...", "Direction": 1, ... }  — от FirewallRuleDto напрямую
                        try
                        {
                            var createRulePayload = JsonSerializer.Deserialize<StartupMonitor.Shared.Models.CreateRulePayload>(message.Payload, JsonOptions);
                            rule = createRulePayload?.Rule;
                        }
                        catch { /* пробуем другой формат */ }

                        if (rule == null)
                        {
                            try
                            {
                                var createRuleRequest = JsonSerializer.Deserialize<StartupMonitor.Shared.Models.Firewall.CreateRuleRequest>(message.Payload, JsonOptions);
                                rule = createRuleRequest?.Rule;
                            }
                            catch { /* пробуем другой формат */ }
                        }

                        if (rule == null)
                        {
                            try
                            {
                                rule = JsonSerializer.Deserialize<StartupMonitor.Shared.Models.Firewall.FirewallRuleDto>(message.Payload, JsonOptions);
                            }
                            catch { }
                        }

                        if (rule == null || string.IsNullOrWhiteSpace(rule.Name))
                        {
                            response.Type = "FirewallOperationResponse";
                            response.Payload = System.Text.Json.JsonSerializer.Serialize(
                                StartupMonitor.Shared.Models.Firewall.FirewallOperationResult.Fail("Некорректное правило брандмауэра для создания."),
                                JsonOptions);
                            break;
                        }

                        var result = _firewallService.CreateOrUpdateRule(rule);
                        response.Type = "FirewallOperationResponse";
                        response.Payload = System.Text.Json.JsonSerializer.Serialize(result, JsonOptions);
                    }
                    catch (Exception ex)
                    {
                        response.Type = "FirewallOperationResponse";
                        response.Payload = System.Text.Json.JsonSerializer.Serialize(
                            StartupMonitor.Shared.Models.Firewall.FirewallOperationResult.Fail(ex.Message),
                            JsonOptions);
                    }
                    break;

                case "DeleteFirewallRule":
                    try
                    {
                        string? ruleName = null;
                        var dir = StartupMonitor.Shared.Models.Firewall.FirewallDirection.Any;

                        // Платформенный формат (UI): { "name": "...", "direction": N }
                        try
                        {
                            var payload = JsonSerializer.Deserialize<StartupMonitor.Shared.Models.DeleteRulePayload>(message.Payload, JsonOptions);
                            if (payload is not null)
                            {
                                ruleName = payload.Name;
                                dir = payload.Direction;
                            }
                        }
                        catch { /* пробуем другие форматы */ }

                        // Shared DTO формат: { "name": "...", "direction": N }
                        if (string.IsNullOrWhiteSpace(ruleName))
                        {
                            try
                            {
                                var req = JsonSerializer.Deserialize<StartupMonitor.Shared.Models.Firewall.DeleteRuleRequest>(message.Payload, JsonOptions);
                                if (req is not null)
                                {
                                    ruleName = req.Name;
                                    dir = req.Direction;
                                }
                            }
                            catch { }
                        }

                        if (string.IsNullOrWhiteSpace(ruleName))
                        {
                            response.Type = "FirewallOperationResponse";
                            response.Payload = System.Text.Json.JsonSerializer.Serialize(
                                StartupMonitor.Shared.Models.Firewall.FirewallOperationResult.Fail("Не указано имя правила для удаления."),
                                JsonOptions);
                            break;
                        }

                        var result = _firewallService.DeleteRule(ruleName, dir);
                        response.Type = "FirewallOperationResponse";
                        response.Payload = System.Text.Json.JsonSerializer.Serialize(result, JsonOptions);
                    }
                    catch (Exception ex)
                    {
                        response.Type = "FirewallOperationResponse";
                        response.Payload = System.Text.Json.JsonSerializer.Serialize(
                            StartupMonitor.Shared.Models.Firewall.FirewallOperationResult.Fail(ex.Message),
                            JsonOptions);
                    }
                    break;

                case "ToggleFirewallRule":
                    try
                    {
                        string? ruleName = null;
                        var dir = StartupMonitor.Shared.Models.Firewall.FirewallDirection.Any;
                        bool enable = false;
                        bool parsed = false;

                        // Платформенный формат (UI): { "name": "...", "enable": true, "direction": N }
                        try
                        {
                            var payload = JsonSerializer.Deserialize<StartupMonitor.Shared.Models.ToggleRulePayload>(message.Payload, JsonOptions);
                            if (payload is not null)
                            {
                                ruleName = payload.Name;
                                dir = payload.Direction;
                                enable = payload.Enable;
                                parsed = !string.IsNullOrWhiteSpace(ruleName);
                            }
                        }
                        catch { /* пробуем shared DTO формат */ }

                        // Shared DTO формат: { "Name": "...", "Enable": true, "Direction": N }
                        if (!parsed)
                        {
                            try
                            {
                                var req = JsonSerializer.Deserialize<StartupMonitor.Shared.Models.Firewall.ToggleRuleRequest>(message.Payload, JsonOptions);
                                if (req is not null && !string.IsNullOrWhiteSpace(req.Name))
                                {
                                    ruleName = req.Name;
                                    dir = req.Direction;
                                    enable = req.Enable;
                                    parsed = true;
                                }
                            }
                            catch { }
                        }

                        if (!parsed || string.IsNullOrWhiteSpace(ruleName))
                        {
                            response.Type = "FirewallOperationResponse";
                            response.Payload = System.Text.Json.JsonSerializer.Serialize(
                                StartupMonitor.Shared.Models.Firewall.FirewallOperationResult.Fail("Некорректный запрос переключения правила."),
                                JsonOptions);
                            break;
                        }

                        var result = _firewallService.ToggleRule(ruleName, dir, enable);
                        response.Type = "FirewallOperationResponse";
                        response.Payload = System.Text.Json.JsonSerializer.Serialize(result, JsonOptions);
                    }
                    catch (Exception ex)
                    {
                        response.Type = "FirewallOperationResponse";
                        response.Payload = System.Text.Json.JsonSerializer.Serialize(
                            StartupMonitor.Shared.Models.Firewall.FirewallOperationResult.Fail(ex.Message),
                            JsonOptions);
                    }
                    break;

                case "SetFirewallFilteringMode":
                    try
                    {
                        StartupMonitor.Shared.Models.Firewall.FirewallFilteringMode? mode = null;
                        try
                        {
                            mode = JsonSerializer.Deserialize<StartupMonitor.Shared.Models.FilteringModePayload>(message.Payload, JsonOptions)?.Mode;
                        }
                        catch { }

                        if (mode == null)
                        {
                            try
                            {
                                mode = JsonSerializer.Deserialize<StartupMonitor.Shared.Models.Firewall.SetFilteringModeRequest>(message.Payload, JsonOptions)?.Mode;
                            }
                            catch { }
                        }

                        if (mode == null)
                        {
                            try
                            {
                                mode = JsonSerializer.Deserialize<StartupMonitor.Shared.Models.Firewall.FirewallFilteringMode>(message.Payload, JsonOptions);
                            }
                            catch { }
                        }

                        if (mode == null)
                        {
                            response.Type = "FirewallOperationResponse";
                            response.Payload = System.Text.Json.JsonSerializer.Serialize(
                                StartupMonitor.Shared.Models.Firewall.FirewallOperationResult.Fail("Некорректный режим фильтрации."),
                                JsonOptions);
                            break;
                        }

                        var result = _firewallService.SetFilteringMode(mode.Value);
                        response.Type = "FirewallOperationResponse";
                        response.Payload = System.Text.Json.JsonSerializer.Serialize(result, JsonOptions);
                    }
                    catch (Exception ex)
                    {
                        response.Type = "FirewallOperationResponse";
                        response.Payload = System.Text.Json.JsonSerializer.Serialize(
                            StartupMonitor.Shared.Models.Firewall.FirewallOperationResult.Fail(ex.Message),
                            JsonOptions);
                    }
                    break;

                case "GetFirewallFilteringMode":
                    try
                    {
                        var mode = _firewallService.GetFilteringMode();
                        response.Type = "GetFirewallFilteringModeResponse";
                        response.Payload = System.Text.Json.JsonSerializer.Serialize(
                            new StartupMonitor.Shared.Models.FilteringModePayload(mode),
                            JsonOptions);
                    }
                    catch (Exception ex)
                    {
                        response.Type = "FirewallOperationResponse";
                        response.Payload = System.Text.Json.JsonSerializer.Serialize(
                            StartupMonitor.Shared.Models.Firewall.FirewallOperationResult.Fail(ex.Message),
                            JsonOptions);
                    }
                    break;

                case "ExportFirewallRules":
                    try
                    {
                        var backup = _firewallService.ExportRulesBackup();
                        response.Type = "ExportFirewallRulesResponse";
                        response.Payload = System.Text.Json.JsonSerializer.Serialize(backup, JsonOptions);
                    }
                    catch (Exception ex)
                    {
                        response.Type = "FirewallOperationResponse";
                        response.Payload = System.Text.Json.JsonSerializer.Serialize(
                            StartupMonitor.Shared.Models.Firewall.FirewallOperationResult.Fail(ex.Message),
                            JsonOptions);
                    }
                    break;

                case "ImportFirewallRules":
                    try
                    {
                        StartupMonitor.Shared.Models.Firewall.FirewallBackupDto? backup = null;
                        bool overwrite = false;

                        // Платформенный формат (UI): { "backup": {...}, "overwriteExisting": true }
                        try
                        {
                            var importReq = JsonSerializer.Deserialize<StartupMonitor.Shared.Models.ImportFirewallRulesRequest>(message.Payload, JsonOptions);
                            if (importReq?.Backup is not null)
                            {
                                backup = importReq.Backup;
                                overwrite = importReq.OverwriteExisting;
                            }
                        }
                        catch { /* пробуем backup как прямой DTO */ }

                        // Прямой DTO формат: { "Rules": [...], "FilteringMode": N, "Description": "..." }
                        if (backup is null && !string.IsNullOrWhiteSpace(message.Payload))
                        {
                            try
                            {
                                backup = JsonSerializer.Deserialize<StartupMonitor.Shared.Models.Firewall.FirewallBackupDto>(message.Payload, JsonOptions);
                            }
                            catch { }
                        }

                        if (backup is null)
                        {
                            response.Type = "FirewallOperationResponse";
                            response.Payload = System.Text.Json.JsonSerializer.Serialize(
                                StartupMonitor.Shared.Models.Firewall.FirewallOperationResult.Fail("Некорректный бэкап правил брандмауэра для импорта."),
                                JsonOptions);
                            break;
                        }

                        var (importSuccess, importFail) = _firewallService.ImportRulesBackup(backup, overwrite);
                        response.Type = "ImportFirewallRulesResponse";
                        response.Payload = System.Text.Json.JsonSerializer.Serialize(
                            new StartupMonitor.Shared.Models.FirewallImportResultPayload(importSuccess, importFail),
                            JsonOptions);
                    }
                    catch (Exception ex)
                    {
                        response.Type = "FirewallOperationResponse";
                        response.Payload = System.Text.Json.JsonSerializer.Serialize(
                            StartupMonitor.Shared.Models.Firewall.FirewallOperationResult.Fail(ex.Message),
                            JsonOptions);
                    }
                    break;

                case "ApplySecurityPreset":
                    try
                    {
                        StartupMonitor.Shared.Models.Firewall.SecurityPresetType? preset = null;

                        // Платформенный формат (UI): ApplySecurityPresetRequest { Preset = N }
                        try
                        {
                            preset = JsonSerializer.Deserialize<StartupMonitor.Shared.Models.ApplySecurityPresetRequest>(message.Payload, JsonOptions)?.Preset;
                        }
                        catch { }

                        // Прямое значение перечисления SecurityPresetType
                        if (preset is null)
                        {
                            try
                            {
                                preset = JsonSerializer.Deserialize<StartupMonitor.Shared.Models.Firewall.SecurityPresetType>(message.Payload, JsonOptions);
                            }
                            catch { }
                        }

                        // Попытка как сырое целое число
                        if (preset is null)
                        {
                            var numStr = (message.Payload ?? "").Trim().Trim('"');
                            if (int.TryParse(numStr, out var numVal) && Enum.IsDefined(typeof(StartupMonitor.Shared.Models.Firewall.SecurityPresetType), numVal))
                            {
                                preset = (StartupMonitor.Shared.Models.Firewall.SecurityPresetType)numVal;
                            }
                        }

                        if (preset is null || !Enum.IsDefined(typeof(StartupMonitor.Shared.Models.Firewall.SecurityPresetType), preset.Value))
                        {
                            response.Type = "FirewallOperationResponse";
                            response.Payload = System.Text.Json.JsonSerializer.Serialize(
                                StartupMonitor.Shared.Models.Firewall.FirewallOperationResult.Fail("Некорректный пресет безопасности."),
                                JsonOptions);
                            break;
                        }

                        var rulesCount = _firewallService.ApplyPreset(preset.Value);
                        response.Type = "ApplySecurityPresetResponse";
                        response.Payload = System.Text.Json.JsonSerializer.Serialize(
                            new StartupMonitor.Shared.Models.SecurityPresetResultPayload(preset.Value, rulesCount, true, $"Пресет {preset.Value} применён (правил: {rulesCount})."),
                            JsonOptions);
                    }
                    catch (Exception ex)
                    {
                        response.Type = "FirewallOperationResponse";
                        response.Payload = System.Text.Json.JsonSerializer.Serialize(
                            StartupMonitor.Shared.Models.Firewall.FirewallOperationResult.Fail(ex.Message),
                            JsonOptions);
                    }
                    break;

                case "GetPendingNetworkAlerts":
                    try
                    {
                        if (_alertService is null)
                        {
                            response.Type = "Error";
                            response.Payload = "Служба сетевых алертов недоступна.";
                            break;
                        }

                        var alerts = _alertService.GetPendingAlerts();
                        response.Type = "GetPendingNetworkAlertsResponse";
                        response.Payload = JsonSerializer.Serialize(new NetworkAlertsPayload(alerts), JsonOptions);
                    }
                    catch (Exception ex)
                    {
                        response.Type = "Error";
                        response.Payload = ex.Message;
                    }
                    break;

                case "ResolveNetworkAlert":
                    try
                    {
                        if (_alertService is null)
                        {
                            response.Type = "Error";
                            response.Payload = "Служба сетевых алертов недоступна.";
                            break;
                        }

                        var req = JsonSerializer.Deserialize<StartupMonitor.Shared.Models.Firewall.ResolveNetworkAlertRequest>(message.Payload, JsonOptions);
                        if (req is null || string.IsNullOrWhiteSpace(req.AlertId))
                        {
                            response.Type = "ResolveNetworkAlertResponse";
                            response.Payload = JsonSerializer.Serialize(new ResolveNetworkAlertResultPayload(false, "Некорректный запрос резолва алерта."), JsonOptions);
                            break;
                        }

                        bool ok = _alertService.ResolveAlert(req);
                        response.Type = "ResolveNetworkAlertResponse";
                        response.Payload = JsonSerializer.Serialize(
                            new ResolveNetworkAlertResultPayload(ok, ok ? "Решение применено." : "Алерт не найден."),
                            JsonOptions);
                    }
                    catch (Exception ex)
                    {
                        response.Type = "Error";
                        response.Payload = ex.Message;
                    }
                    break;

                case "GetConnectionHistory":
                    try
                    {
                        var items = _alertService?.GetConnectionHistory()
                            ?? new System.Collections.Generic.List<StartupMonitor.Shared.Models.Firewall.NetworkConnectionHistoryItem>();
                        response.Type = "GetConnectionHistoryResponse";
                        response.Payload = System.Text.Json.JsonSerializer.Serialize(items, JsonOptions);
                    }
                    catch (Exception ex)
                    {
                        response.Type = "Error";
                        response.Payload = ex.Message;
                    }
                    break;

                case "ClearConnectionHistory":
                    try
                    {
                        _alertService?.ClearConnectionHistory();
                        response.Type = "ClearConnectionHistoryResponse";
                        response.Payload = System.Text.Json.JsonSerializer.Serialize(true, JsonOptions);
                    }
                    catch (Exception ex)
                    {
                        response.Type = "Error";
                        response.Payload = ex.Message;
                    }
                    break;

                case "EvaluateNetworkAlert":
                    {
                        try
                        {
                            var req = JsonSerializer.Deserialize<StartupMonitor.Shared.Models.EvaluateNetworkAlertRequest>(
                                message.Payload ?? "{}", JsonOptions);
                            if (req is null)
                            {
                                response.Type = "Error";
                                response.Payload = "Некорректный запрос оценки.";
                                break;
                            }

                            var eval = await _aiRating.EvaluateNetworkProcessAsync(
                                req.ProcessName, req.ProcessPath, req.RemoteAddress, req.RemotePort);

                            if (eval != null)
                            {
                                response.Type = "EvaluateNetworkAlertResponse";
                                response.Payload = JsonSerializer.Serialize(
                                    new StartupMonitor.Shared.Models.EvaluateNetworkAlertResponsePayload(
                                        req.AlertId, eval.Value.Purpose,
                                        eval.Value.BlockingRisk, eval.Value.Recommendation, eval.Value.RecommendedAction),
                                    JsonOptions);
                            }
                            else
                            {
                                response.Type = "Error";
                                response.Payload = "Оценка нейросети недоступна.";
                            }
                        }
                        catch (Exception ex)
                        {
                            response.Type = "Error";
                            response.Payload = ex.Message;
                        }
                        break;
                    }

                case "SetAiAutonomousDecisions":
                    try
                    {
                        var payload = System.Text.Json.JsonSerializer.Deserialize<StartupMonitor.Shared.Models.AiAutonomousDecisionsPayload>(
                            message.Payload ?? "{}", JsonOptions);

                        if (payload != null)
                        {
                            var config = _store.Load();
                            config.Settings.AiAutonomousNetworkDecisionsEnabled = payload.Enabled;
                            if (!string.IsNullOrWhiteSpace(payload.Mode))
                            {
                                config.Settings.AiAutonomousDecisionMode = payload.Mode;
                            }
                            _store.Save(config);
                            response.Type = "Success";
                            response.Payload = "Настройки успешно сохранены.";
                        }
                        else
                        {
                            response.Type = "Error";
                            response.Payload = "Некорректная полезная нагрузка.";
                        }
                    }
                    catch (Exception ex)
                    {
                        response.Type = "Error";
                        response.Payload = ex.Message;
                    }
                    break;

                case "SetAlertsEnabled":
                    try
                    {
                        if (_alertService is null)
                        {
                            response.Type = "Error";
                            response.Payload = "Служба сетевых алертов недоступна.";
                            break;
                        }

                        var current = _alertService.AlertsEnabled;
                        try
                        {
                            var payload = System.Text.Json.JsonSerializer.Deserialize<StartupMonitor.Shared.Models.AlertsEnabledPayload>(message.Payload, JsonOptions);
                            if (payload != null)
                            {
                                current = payload.Enabled;
                            }
                            else if (bool.TryParse((message.Payload ?? "").Trim().Trim('"'), out var parsed))
                            {
                                current = parsed;
                            }
                        }
                        catch { }

                        _alertService.SetAlertsEnabled(current);
                        _logger.LogInformation("Детектор сетевых алертов: AlertsEnabled={Value}", current);
                        response.Type = "Success";
                    }
                    catch (Exception ex)
                    {
                        response.Type = "Error";
                        response.Payload = ex.Message;
                    }
                    break;

                case "GetFirewallSilentPid0":
                    {
                        var payload = new StartupMonitor.Shared.Models.FirewallSilentPid0Payload(_store.Load().Settings.FirewallSilentPid0);
                        response = new PipeMessage
                        {
                            Type = "GetFirewallSilentPid0Response",
                            Payload = JsonSerializer.Serialize(payload, JsonOptions)
                        };
                        break;
                    }

                case "SetFirewallSilentPid0":
                    {
                        var payload = JsonSerializer.Deserialize<StartupMonitor.Shared.Models.FirewallSilentPid0Payload>(
                            message.Payload ?? "{}", JsonOptions);
                        if (payload != null)
                        {
                            var config = _store.Load();
                            config.Settings.FirewallSilentPid0 = payload.Silent;
                            _store.Save(config);
                        }
                        response = new PipeMessage { Type = "Success" };
                        break;
                    }

                case "GetAlertsEnabled":
                    try
                    {
                        var enabled = _alertService?.AlertsEnabled ?? false;
                        response.Type = "GetAlertsEnabledResponse";
                        response.Payload = System.Text.Json.JsonSerializer.Serialize(new StartupMonitor.Shared.Models.AlertsEnabledPayload(enabled), JsonOptions);
                    }
                    catch (Exception ex)
                    {
                        response.Type = "Error";
                        response.Payload = ex.Message;
                    }
                    break;

                case "GetAppAccessMatrix":
                    try
                    {
                        var matrix = _accessMatrixCoordinator?.BuildAccessMatrix()
                            ?? new List<StartupMonitor.Shared.Models.Firewall.AppAccessMatrixItemDto>();
                        response.Type = "GetAppAccessMatrixResponse";
                        response.Payload = System.Text.Json.JsonSerializer.Serialize(
                            matrix, JsonOptions);
                    }
                    catch (Exception ex)
                    {
                        response.Type = "Error";
                        response.Payload = ex.Message;
                    }
                    break;

                case "SetAppAccessControlState":
                    try
                    {
                        var req = JsonSerializer.Deserialize<StartupMonitor.Shared.Models.Firewall.SetAppAccessStateRequest>(
                            message.Payload ?? "{}", JsonOptions);
                        var result = req != null && _accessMatrixCoordinator != null
                            ? _accessMatrixCoordinator.ApplyAccessState(req)
                            : StartupMonitor.Shared.Models.Firewall.FirewallOperationResult.Fail("Некорректный запрос или координатор недоступен.");
                        response.Type = "SetAppAccessControlStateResponse";
                        response.Payload = JsonSerializer.Serialize(result, JsonOptions);
                    }
                    catch (Exception ex)
                    {
                        response.Type = "SetAppAccessControlStateResponse";
                        response.Payload = JsonSerializer.Serialize(
                            StartupMonitor.Shared.Models.Firewall.FirewallOperationResult.Fail(ex.Message), JsonOptions);
                    }
                    break;

                case "GetFirewallWhitelist":
                    try
                    {
                        var wl = _store.Load().Settings.FirewallWhitelistedApps;
                        response.Type = "GetFirewallWhitelistResponse";
                        response.Payload = System.Text.Json.JsonSerializer.Serialize(wl, JsonOptions);
                    }
                    catch (Exception ex)
                    {
                        response.Type = "Error";
                        response.Payload = ex.Message;
                    }
                    break;

                case "AddToFirewallWhitelist":
                    try
                    {
                        var payloadWl = JsonSerializer.Deserialize<StartupMonitor.Shared.Models.FirewallAppActionPayload>(
                                            message.Payload ?? "{}", JsonOptions);
                        if (payloadWl != null && !string.IsNullOrWhiteSpace(payloadWl.Path))
                        {
                            if (_accessMatrixCoordinator != null)
                            {
                                _accessMatrixCoordinator.ApplyAccessState(
                                    new StartupMonitor.Shared.Models.Firewall.SetAppAccessStateRequest
                                    {
                                        ApplicationPath = payloadWl.Path,
                                        TargetState = StartupMonitor.Shared.Models.Firewall.AccessControlState.Whitelist,
                                        Scope = StartupMonitor.Shared.Models.Firewall.AccessRuleScope.ApplicationOnly
                                    });
                            }
                            else
                            {
                                var config = _store.Load();
                                if (!config.Settings.FirewallWhitelistedApps.Contains(payloadWl.Path, StringComparer.OrdinalIgnoreCase))
                                {
                                    config.Settings.FirewallWhitelistedApps.Add(payloadWl.Path);
                                    _store.Save(config);
                                }
                            }
                        }
                        response.Type = "Success";
                    }
                    catch (Exception ex)
                    {
                        response.Type = "Error";
                        response.Payload = ex.Message;
                    }
                    break;

                case "RemoveFromFirewallWhitelist":
                    try
                    {
                        var removePayload = JsonSerializer.Deserialize<StartupMonitor.Shared.Models.FirewallAppActionPayload>(
                                               message.Payload ?? "{}", JsonOptions);
                        if (removePayload != null && !string.IsNullOrWhiteSpace(removePayload.Path))
                        {
                            if (_accessMatrixCoordinator != null)
                            {
                                _accessMatrixCoordinator.ApplyAccessState(
                                    new StartupMonitor.Shared.Models.Firewall.SetAppAccessStateRequest
                                    {
                                        ApplicationPath = removePayload.Path,
                                        TargetState = StartupMonitor.Shared.Models.Firewall.AccessControlState.NoControl,
                                        Scope = StartupMonitor.Shared.Models.Firewall.AccessRuleScope.ApplicationOnly
                                    });
                            }
                            else
                            {
                                var config = _store.Load();
                                config.Settings.FirewallWhitelistedApps.RemoveAll(
                                    p => string.Equals(p, removePayload.Path, StringComparison.OrdinalIgnoreCase));
                                _store.Save(config);
                            }
                        }
                        response.Type = "Success";
                    }
                    catch (Exception ex)
                    {
                        response.Type = "Error";
                        response.Payload = ex.Message;
                    }
                    break;

                case "GetFirewallBlacklist":
                    try
                    {
                        var bl = _store.Load().Settings.FirewallBlacklistedApps;
                        response.Type = "GetFirewallBlacklistResponse";
                        response.Payload = System.Text.Json.JsonSerializer.Serialize(bl, JsonOptions);
                    }
                    catch (Exception ex)
                    {
                        response.Type = "Error";
                        response.Payload = ex.Message;
                    }
                    break;

                case "AddToFirewallBlacklist":
                    try
                    {
                        var payloadBl = JsonSerializer.Deserialize<StartupMonitor.Shared.Models.FirewallAppActionPayload>(
                                            message.Payload ?? "{}", JsonOptions);
                        if (payloadBl != null && !string.IsNullOrWhiteSpace(payloadBl.Path))
                        {
                            if (_accessMatrixCoordinator != null)
                            {
                                _accessMatrixCoordinator.ApplyAccessState(
                                    new StartupMonitor.Shared.Models.Firewall.SetAppAccessStateRequest
                                    {
                                        ApplicationPath = payloadBl.Path,
                                        TargetState = StartupMonitor.Shared.Models.Firewall.AccessControlState.Blacklist,
                                        Scope = StartupMonitor.Shared.Models.Firewall.AccessRuleScope.ApplicationOnly
                                    });
                            }
                            else
                            {
                                var config = _store.Load();
                                if (!config.Settings.FirewallBlacklistedApps.Contains(payloadBl.Path, StringComparer.OrdinalIgnoreCase))
                                {
                                    config.Settings.FirewallBlacklistedApps.Add(payloadBl.Path);
                                    _store.Save(config);
                                }
                            }
                        }
                        response.Type = "Success";
                    }
                    catch (Exception ex)
                    {
                        response.Type = "Error";
                        response.Payload = ex.Message;
                    }
                    break;

                case "RemoveFromFirewallBlacklist":
                    try
                    {
                        var removePayload = JsonSerializer.Deserialize<StartupMonitor.Shared.Models.FirewallAppActionPayload>(
                                               message.Payload ?? "{}", JsonOptions);
                        if (removePayload != null && !string.IsNullOrWhiteSpace(removePayload.Path))
                        {
                            if (_accessMatrixCoordinator != null)
                            {
                                _accessMatrixCoordinator.ApplyAccessState(
                                    new StartupMonitor.Shared.Models.Firewall.SetAppAccessStateRequest
                                    {
                                        ApplicationPath = removePayload.Path,
                                        TargetState = StartupMonitor.Shared.Models.Firewall.AccessControlState.NoControl,
                                        Scope = StartupMonitor.Shared.Models.Firewall.AccessRuleScope.ApplicationOnly
                                    });
                            }
                            else
                            {
                                var config = _store.Load();
                                config.Settings.FirewallBlacklistedApps.RemoveAll(
                                    p => string.Equals(p, removePayload.Path, StringComparison.OrdinalIgnoreCase));
                                _store.Save(config);
                            }
                        }
                        response.Type = "Success";
                    }
                    catch (Exception ex)
                    {
                        response.Type = "Error";
                        response.Payload = ex.Message;
                    }
                    break;

                default:
                    response.Type = "Error";
                    response.Payload = $"Неизвестный тип сообщения: {message.Type}";
                    break;
            }
        }
        catch (Exception ex)
        {
            response.Type = "Error";
            response.Payload = ex.Message;
        }

        return response;
    }

    private async Task PrefetchAndLogAsync(List<StartupEntry> entries)
    {
        try
        {
            var cfg = _store.Load();
            _aiRating.UpdateUiLang(cfg.Language);
            int before = _ratingsCache.Count;
            await _aiRating.PrefetchAllAsync(entries);
            int after = _ratingsCache.Count;
            if (after != _lastRatingCount)
                _logger.LogInformation("AI-рейтинги: загружено {Count} из {Total} (язык: {Lang})", after - before, entries.Count, cfg.Language);
            _lastRatingCount = after;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Ошибка фоновой загрузки AI-рейтингов");
        }
    }


    private void TriggerCatchUpScan()
    {
        try
        {
            _logger.LogInformation("Запуск догоняющего сканирования автозапуска после возобновления...");
            var snapshot = _scanner.ScanAll(_logger);
            var config = _store.Load();
            _linker.UpdateIndex(config.Entries);
            _logger.LogInformation("Догоняющее сканирование завершено. Обнаружено записей: {Count}", snapshot.Count);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Ошибка при выполнении догоняющего сканирования");
        }
    }

    private async Task BackgroundRatingLoop(CancellationToken ct)
    {
        try
        {
            await Task.Delay(TimeSpan.FromSeconds(20), ct);

            while (!ct.IsCancellationRequested)
            {
                if (_coordinator.IsPaused)
                {
                    await Task.Delay(TimeSpan.FromSeconds(10), ct);
                    continue;
                }

                try
                {
                    var cfg = _store.Load();
                    if (cfg.Entries.Count > 0 && !string.IsNullOrWhiteSpace(cfg.Settings.AiApiKey))
                    {
                        _aiRating.UpdateUiLang(cfg.Language);
                        _aiRating.UpdateConfig(cfg.Settings.AiApiKey, cfg.Settings.AiApiUrl, cfg.Settings.AiModel);
                        await PrefetchAndLogAsync(cfg.Entries);
                    }
                }
                catch (Exception ex)
                {
                    _logger.LogWarning(ex, "BackgroundRatingLoop: ошибка");
                }
                await Task.Delay(TimeSpan.FromMinutes(10), ct);
            }
        }
        catch (OperationCanceledException) { }
    }

    private async Task BackgroundCleanupLoop(CancellationToken ct)
    {
        try
        {
            await Task.Delay(TimeSpan.FromSeconds(5), ct);

            DateTime lastFullScan = DateTime.MinValue;
            while (!ct.IsCancellationRequested)
            {
                if (_coordinator.IsPaused)
                {
                    await Task.Delay(TimeSpan.FromSeconds(5), ct);
                    continue;
                }

                bool hasActiveKillRules = false;
                AppConfig? cfg = null;
                try
                {
                    cfg = _store.Load();
                    hasActiveKillRules = EntryOperations.HasActiveKillRules(cfg.Blacklist);
                    if (hasActiveKillRules)
                    {
                        EntryOperations.KillProcessesByRules(cfg.Blacklist, _logger);
                    }
                }
                catch (Exception ex)
                {
                    _logger.LogWarning(ex, "BackgroundCleanupLoop: ошибка при проверке процессов по ЧС");
                }

                if (DateTime.UtcNow - lastFullScan >= TimeSpan.FromMinutes(5))
                {
                    lastFullScan = DateTime.UtcNow;
                    try
                    {
                        cfg ??= _store.Load();
                        var scanStartedAtUtc = DateTime.UtcNow;
                        bool skipRegistry = cfg.Settings.CpuThrottleEnabled &&
                            CpuUsageHelper.GetCpuUsage(true) >= cfg.Settings.CpuThrottleThreshold;
                        if (skipRegistry)
                        {
                            _logger.LogInformation("BackgroundCleanupLoop: пропуск сканирования реестра (загрузка CPU сторонними процессами >= {Threshold}%)", cfg.Settings.CpuThrottleThreshold);
                        }
                        var currentSnapshot = _scanner.ScanAll(_logger, skipRegistry);

                        // Loaded again after the scan, so an entry disabled while it ran is not taken for stale.
                        cfg = _store.Load();
                        EntryOperations.CleanupStaleEntries(cfg.Entries, _store, currentSnapshot, _logger, scanStartedAtUtc, _scanner.FailedLocations);
                        _store.Save(cfg);
                        NotifyExternalEntriesChanged();
                    }
                    catch (Exception ex)
                    {
                        _logger.LogWarning(ex, "BackgroundCleanupLoop: ошибка при очистке устаревших записей");
                    }
                }

                var delay = hasActiveKillRules ? TimeSpan.FromSeconds(10) : TimeSpan.FromMinutes(5);
                await Task.Delay(delay, ct);
            }
        }
        catch (OperationCanceledException) { }
    }

    private async Task BackgroundHashScanLoop(CancellationToken ct)
    {
        try
        {
            await Task.Delay(TimeSpan.FromSeconds(10), ct);

            while (!ct.IsCancellationRequested)
            {
                if (_coordinator.IsPaused)
                {
                    await Task.Delay(TimeSpan.FromSeconds(10), ct);
                    continue;
                }

                try
                {
                    var config = _store.Load();
                    if (config.Settings.KasperskyEnabled && !string.IsNullOrWhiteSpace(config.Settings.KasperskyApiKey))
                    {
                        _logger.LogInformation("KasperskyScan: начинаю фоновую проверку хешей через Kaspersky OpenTIP");
                        await _kaspersky.ScanAllAsync(config.Entries, ct);
                        _logger.LogInformation("KasperskyScan: фоновая проверка завершена");
                    }
                    else
                    {
                        // Without OpenTIP the hashes are looked up in the public hash database.
                        await _hashLookup.ScanAllAsync(config.Entries, ct);
                    }
                }
                catch (OperationCanceledException) when (ct.IsCancellationRequested) { return; }
                catch (Exception ex)
                {
                    _logger.LogWarning(ex, "HashScan: ошибка");
                }
                await Task.Delay(TimeSpan.FromMinutes(5), ct);
            }
        }
        catch (OperationCanceledException) { }
    }

    public override void Dispose()
    {
        _cts.Cancel();
        _aiRating.Dispose();
        base.Dispose();
    }
    private void ReapplyBlacklist(BlacklistRule rule)
    {
        try
        {
            var config = _store.Load();
            foreach (var entry in config.Entries.ToList())
            {
                if (!entry.FromBlacklist && !SystemProtectionHelper.IsProtectedSystemEntry(entry) && BlacklistManager.IsMatchStatic(rule, entry))
                {
                    _blacklist.ApplyBlacklistAction(entry, rule, _store, _notifications);
                }
            }
            EntryOperations.KillProcessesByRules(new[] { rule }, _logger);
        }
        catch (Exception ex)
        {
            _logger?.LogError(ex, "ReapplyBlacklist failed");
        }
    }
}
