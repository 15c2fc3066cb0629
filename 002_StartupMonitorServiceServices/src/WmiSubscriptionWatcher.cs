/*
 * Keeps the store's WMI event-subscription entries matched to the subscriptions present on the
 * machine. A full differential rescan runs once at start, then every 30 seconds. A rescan also
 * runs after creation, modification or deletion events for consumers and bindings in
 * root\subscription; these events pass through a one-slot channel and are debounced by a separate
 * reader task. All rescans share one semaphore, upsert the scanned entries, and remove stored WMI
 * entries that were not found. The coordinator's pause flag suppresses polling and event rescans
 * but not the initial scan.
 */
using System.Management;
using System.Text.Json;
using System.Threading.Channels;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using StartupMonitor.Service.Services.Wmi;
using StartupMonitor.Shared.Models;

namespace StartupMonitor.Service.Services;

public class WmiSubscriptionWatcher : BackgroundService
{
    private readonly JsonDataStore _store;
    private readonly BlacklistManager _blacklist;
    private readonly NotificationService _notifications;
    private readonly ILogger<WmiSubscriptionWatcher> _logger;
    private readonly MonitoringStateCoordinator _coordinator;
    /// <summary>
    /// Shared by the polling loop and the debounce reader; a caller that cannot take it within 100
    /// ms skips its scan instead of queueing.
    /// </summary>
    private readonly SemaphoreSlim _scanLock = new(1, 1);

    // Очередь слипания (coalescing queue) WMI-событий создания/изменения подписок
    private readonly Channel<string> _rescanRequests = Channel.CreateBounded<string>(new BoundedChannelOptions(1)
    {
        SingleReader = true,
        SingleWriter = false,
        FullMode = BoundedChannelFullMode.DropOldest
    });

    public WmiSubscriptionWatcher(JsonDataStore store, BlacklistManager blacklist, NotificationService notifications, ILogger<WmiSubscriptionWatcher> logger, MonitoringStateCoordinator coordinator)
    {
        _store = store;
        _blacklist = blacklist;
        _notifications = notifications;
        _logger = logger;
        _coordinator = coordinator;
    }

    /// <summary>
    /// The debounce reader starts before any watcher exists, and the initial scan finishes before
    /// WMI events are subscribed. Polling runs whether or not that subscription succeeded.
    /// </summary>
    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        _logger.LogInformation("WmiSubscriptionWatcher started");
        using CancellationTokenSource lifecycle = CancellationTokenSource.CreateLinkedTokenSource(stoppingToken);
        Task debounceTask = ProcessRescanRequestsAsync(lifecycle.Token); // запускаем adaptive debounce handler
        ManagementEventWatcher? createWatcher = null, modWatcher = null, delWatcher = null;

        try
        {
            // isInitialScan keeps pre-existing subscriptions from being logged as newly
            // discovered.
            await RescanSubscriptionsAsync("InitialScan", isInitialScan: true, stoppingToken);
            stoppingToken.ThrowIfCancellationRequested();

            // Подписка на WMI-события жизненного цикла __EventConsumer и __FilterToConsumerBinding
            try
            {
                ManagementScope scope = new(@"root\subscription");
                scope.Connect();

                // With a WITHIN interval of 30 seconds, WMI polls for these intrinsic events, so a
                // change may be reported up to that long after it happens.
                WqlEventQuery createQuery = new("__InstanceCreationEvent", TimeSpan.FromSeconds(30),
                    "TargetInstance ISA '__EventConsumer' OR TargetInstance ISA '__FilterToConsumerBinding'");
                createWatcher = new ManagementEventWatcher(scope, createQuery);
                createWatcher.EventArrived += (s, e) => ScheduleRescan("Creation");
                createWatcher.Start();

                WqlEventQuery modQuery = new("__InstanceModificationEvent", TimeSpan.FromSeconds(30),
                    "TargetInstance ISA '__EventConsumer' OR TargetInstance ISA '__FilterToConsumerBinding'");
                modWatcher = new ManagementEventWatcher(scope, modQuery);
                modWatcher.EventArrived += (s, e) => ScheduleRescan("Modification");
                modWatcher.Start();

                WqlEventQuery delQuery = new("__InstanceDeletionEvent", TimeSpan.FromSeconds(30),
                    "TargetInstance ISA '__EventConsumer' OR TargetInstance ISA '__FilterToConsumerBinding'");
                delWatcher = new ManagementEventWatcher(scope, delQuery);
                delWatcher.EventArrived += (s, e) => ScheduleRescan("Deletion");
                delWatcher.Start();
                
                _logger.LogInformation("WmiSubscriptionWatcher: WMI-события root\\subscription успешно активированы");
            }
            catch (Exception ex)
            {
                // This failure is not fatal, because the polling loop below still finds changes,
                // only later.
                _logger.LogWarning(ex, "WmiSubscriptionWatcher: не удалось подключить события WMI root\\subscription, переход на резервный поллинг");
            }

            using PeriodicTimer timer = new(TimeSpan.FromSeconds(30));
            while (await timer.WaitForNextTickAsync(stoppingToken))
            {
                if (!_coordinator.IsPaused)
                    await RescanSubscriptionsAsync("PeriodicPolling", isInitialScan: false, stoppingToken);
            }
        }
        catch (OperationCanceledException) when (stoppingToken.IsCancellationRequested)
        {
            _logger.LogDebug("WmiSubscriptionWatcher: мониторинг завершён штатной отменой службы");
        }
        finally
        {
            // Cancelling first ends the reader's pending delay or rescan. Stopping the watchers
            // prevents new writes, and completing the writer lets WaitToReadAsync return false.
            // The await that follows cannot throw, because the reader catches everything.
            await lifecycle.CancelAsync();
            ReleaseWatcher(createWatcher, "Creation");
            ReleaseWatcher(modWatcher, "Modification");
            ReleaseWatcher(delWatcher, "Deletion");
            _rescanRequests.Writer.TryComplete();
            await debounceTask;
            _logger.LogInformation("WmiSubscriptionWatcher штатно остановлен");
        }
    }

    /// <summary>
    /// Dispose runs even if Stop throws, and each failure is logged separately.
    /// </summary>
    private void ReleaseWatcher(ManagementEventWatcher? watcher, string kind)
    {
        if (watcher is null) return;
        try { watcher.Stop(); }
        catch (Exception ex) { _logger.LogWarning(ex, "WmiSubscriptionWatcher: не удалось остановить подписку {Kind}", kind); }
        finally
        {
            try { watcher.Dispose(); }
            catch (Exception ex) { _logger.LogWarning(ex, "WmiSubscriptionWatcher: не удалось освободить подписку {Kind}", kind); }
        }
    }

    /// <summary>
    /// This runs on WMI event threads. Events that arrive while paused are dropped, not deferred,
    /// and the next poll after resuming catches up.
    /// </summary>
    private void ScheduleRescan(string reason)
    {
        if (_coordinator.IsPaused)
            return;
        // The one-item drop-oldest channel accepts every write until it is completed, and a newer
        // reason replaces a pending one. Several watchers may write at once.
        _rescanRequests.Writer.TryWrite(reason);
    }

    /// <summary>
    /// After taking a reason, the reader waits one second at a time until a whole second passes
    /// with nothing new, then rescans once using the latest reason. Example: Creation arrives at 0
    /// s, Modification at 0.4 s and Deletion at 0.9 s. Deletion displaces Modification in the slot
    /// and is drained at 1.0 s. The next second is quiet, so one rescan runs at 2.0 s as
    /// WmiEvent:Deletion.
    /// </summary>
    private async Task ProcessRescanRequestsAsync(CancellationToken stoppingToken)
    {
        try
        {
            while (await _rescanRequests.Reader.WaitToReadAsync(stoppingToken))
            {
                while (_rescanRequests.Reader.TryRead(out string? reason))
                {
                    do
                    {
                        await Task.Delay(1000, stoppingToken);
                        bool hasNew = false;
                        while (_rescanRequests.Reader.TryRead(out string? nextReason))
                        {
                            reason = nextReason;
                            hasNew = true;
                        }
                        if (!hasNew) break;
                    } while (true);

                    // Pause is checked again here because it may have been set during the delay.
                    if (!_coordinator.IsPaused)
                        await RescanSubscriptionsAsync("WmiEvent:" + reason, false, stoppingToken);
                }
            }
        }
        catch (OperationCanceledException) when (stoppingToken.IsCancellationRequested)
        {
            _logger.LogDebug("WmiSubscriptionWatcher: debounce завершён отменой службы");
        }
        catch (Exception ex)
        {
            // Any other exception ends this reader, and from then on changes are picked up only by
            // polling.
            _logger.LogWarning(ex, "WmiSubscriptionWatcher: ошибка debounce-обработчика");
        }
    }

    private async Task RescanSubscriptionsAsync(string reason, bool isInitialScan, CancellationToken ct)
    {
        using var profile = StartupMonitor.Shared.Diagnostics.ExecutionProfiler.Profile("Service.WmiScan");
        // The semaphore is taken before the try, so the finally releases only a semaphore that was
        // acquired. A cancelled token throws here to the caller.
        if (!await _scanLock.WaitAsync(100, ct)) { return; }
        try
        {
            List<StartupEntry> scanned = WmiSubscriptionHelper.ScanSubscriptions();
            // Ids are compared without regard to case when deciding which stored entries to
            // remove.
            HashSet<string> scannedIds = new(scanned.Select(e => e.Id), StringComparer.OrdinalIgnoreCase);

            foreach (StartupEntry entry in scanned)
            {
                // Cancellation only shortens the upsert loop. The Id set was built from the whole
                // scan, so the removal pass still compares against every scanned entry.
                if (ct.IsCancellationRequested) break;
                BlacklistRule? matched = _blacklist.MatchEntry(entry);
                bool isNew = WatcherHelper.AddOrUpdate(_store, _notifications, entry, matched, _blacklist);
                
                // AddOrUpdate reports whether the entry is new. Missing RawData keys are logged as
                // Unknown or Unbound.
                if (isNew && !isInitialScan)
                {
                    string consumerType = entry.RawData.GetValueOrDefault("ConsumerType", "Unknown");
                    string filterName = entry.RawData.GetValueOrDefault("FilterName", "Unbound");
                    _logger.LogInformation("WMI EventSubscription обнаружена [{Reason}]: {Name}, тип: {Type}, триггер: {Filter}",
                        reason, entry.Name, consumerType, filterName);
                }
            }

            // Удаление подписок, исчезнувших из системы
            AppConfig cfg = _store.Load();
            // Only stored entries with the WMISubscription location are candidates, so an empty
            // scan removes every one of them.
            List<StartupEntry> wmiEntriesInStore = cfg.Entries.Where(e => e.Location == EntryLocation.WMISubscription).ToList();
            foreach (StartupEntry oldEntry in wmiEntriesInStore)
            {
                if (!scannedIds.Contains(oldEntry.Id))
                {
                    _store.RemoveEntry(oldEntry.Id);
                    Pipe.PipeServer.NotifyExternalEntriesChanged();
                    _store.AddHistory(new HistoryEntry { ChangeType = "Removed", EntryName = oldEntry.Name, EntryPath = oldEntry.FilePath, Location = oldEntry.Location.ToString(), Action = "WMI subscription deleted from root\\subscription" });
                    _notifications.Enqueue(new PipeMessage { Type = "EntryDeleted", Payload = JsonSerializer.Serialize(oldEntry) });
                    _logger.LogInformation("WMI EventSubscription удалена из системы: {Name} (Id={Id})", oldEntry.Name, oldEntry.Id);
                }
            }
        }
        catch (Exception ex)
        {
            // The failure is logged and swallowed so both callers keep running. If the scan itself
            // throws, nothing is removed.
            _logger.LogWarning(ex, "WmiSubscriptionWatcher: сбой дифференциального пересканирования ({Reason})", reason);
        }
        finally { _ = _scanLock.Release(); }
    }
}
