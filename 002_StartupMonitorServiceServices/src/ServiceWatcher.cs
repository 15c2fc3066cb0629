/*
 * Tracks Windows services set to start automatically. A WMI query first loads every Auto-start
 * service into the store without broadcasting. Two WMI event watchers then report newly created
 * services and services switched to Auto, both through OnServiceCreated. That handler drops events
 * while monitoring is paused, builds an entry and applies blacklist rules. It then either acts on
 * a match or adds the entry and queues an EntryAdded message.
 */
using System.Management;
using StartupMonitor.Shared.Diagnostics;
using StartupMonitor.Shared.Models;

namespace StartupMonitor.Service.Services;

public class ServiceWatcher : BackgroundService
{
    private readonly JsonDataStore _store;
    private readonly BlacklistManager _blacklist;
    private readonly NotificationService _notifications;
    private readonly ILogger<ServiceWatcher> _logger;
    private readonly InitialScanTracker _tracker;
    private readonly MonitoringStateCoordinator _coordinator;

    public ServiceWatcher(JsonDataStore store, BlacklistManager blacklist,
        NotificationService notifications, ILogger<ServiceWatcher> logger, InitialScanTracker tracker, MonitoringStateCoordinator coordinator)
    {
        _store = store;
        _blacklist = blacklist;
        _notifications = notifications;
        _logger = logger;
        _tracker = tracker;
        _coordinator = coordinator;
    }

    /// <summary>
    /// The tracker is marked complete right after the scan, before the event subscriptions are
    /// tried, so a WMI failure below does not hold up startup.
    /// </summary>
    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        _logger.LogInformation("ServiceWatcher started");
        _tracker.CurrentStage = "Сканирование служб...";
        await InitialScan(stoppingToken);
        _tracker.MarkCompleted();

        // Without WMI (service stopped, or not Windows) only the initial scan stands; the host
        // keeps running, as the other watchers do.
        try
        {
            // The 5-second value is the WITHIN polling interval, so WMI may report a new service
            // up to about that long after it appears.
            var createQuery = new WqlEventQuery(
                "__InstanceCreationEvent",
                TimeSpan.FromSeconds(5),
                "TargetInstance ISA 'Win32_Service'");

            using var createWatcher = new ManagementEventWatcher(createQuery);
            createWatcher.EventArrived += OnServiceCreated;
            createWatcher.Start();

            // Слушатель модификации WMI для перехвата смены StartMode на Auto
            var modQuery = new WqlEventQuery(
                "__InstanceModificationEvent",
                TimeSpan.FromSeconds(5),
                "TargetInstance ISA 'Win32_Service' AND TargetInstance.StartMode = 'Auto' AND PreviousInstance.StartMode != 'Auto'");

            // The condition matches only when StartMode changes to Auto from another value, so
            // edits to a service that is already Auto are not reported.
            using var modWatcher = new ManagementEventWatcher(modQuery);
            modWatcher.EventArrived += OnServiceCreated;
            modWatcher.Start();

            // Task.Delay throws on stop. The finally stops both watchers before the using
            // declarations dispose them, and the exception filter lets that cancellation propagate
            // instead of logging it as a subscription failure.
            try { await Task.Delay(-1, stoppingToken); }
            finally 
            { 
                try { createWatcher.Stop(); } catch { }
                try { modWatcher.Stop(); } catch { }
            }
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            _logger.LogWarning(ex, "ServiceWatcher: не удалось подписаться на события WMI Win32_Service, слежение за новыми службами отключено");
        }
    }

    /// <summary>
    /// The profile scope spans the whole query. State Running maps to Enabled and any other state
    /// to Disabled; blacklist matches are only marked Blocked, with no action run.
    /// </summary>
    private Task InitialScan(CancellationToken ct)
    {
        return Task.Run(() =>
        {
            using var scope = ExecutionProfiler.Profile("Service.ServicesScan");
            try
            {
                using var searcher = new ManagementObjectSearcher(
                    "SELECT Name, PathName, DisplayName, StartMode, State FROM Win32_Service WHERE StartMode = 'Auto'");

                foreach (ManagementObject service in searcher.Get())
                {
                    var name = service["Name"]?.ToString() ?? string.Empty;
                    var pathName = service["PathName"]?.ToString() ?? string.Empty;
                    var displayName = service["DisplayName"]?.ToString() ?? string.Empty;
                    var state = service["State"]?.ToString() ?? string.Empty;

                    var filePath = WatcherHelper.ParseServicePath(pathName);

                    var entry = new StartupEntry
                    {
                        Name = displayName,
                        FilePath = filePath,
                        CommandLine = pathName,
                        Location = EntryLocation.ServicesRegistry,
                        LocationDetail = name,
                        Status = string.Equals(state, "Running", StringComparison.OrdinalIgnoreCase)
                            ? EntryStatus.Enabled : EntryStatus.Disabled
                    };
                    entry.Id = WatcherHelper.ComputeStableId(entry);
                    entry.DetectedAt = DateTime.UtcNow;
                    EntryOperations.ResolveAndEnrichEntry(entry, true);

                    var rule = _blacklist.MatchEntry(entry);
                    if (rule != null)
                    {
                        entry.Status = EntryStatus.Blocked;
                        entry.FromBlacklist = true;
                    }

                    // skipBroadcast keeps the initial load silent; unlike the event path, no
                    // EntryAdded messages are queued.
                    _store.AddEntry(entry, skipBroadcast: true);
                }

                _logger.LogInformation("Services initial scan complete");
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Services initial scan failed");
            }
        }, ct);
    }

    /// <summary>
    /// Called by the WMI watchers for both event kinds; every exception is caught and logged here.
    /// </summary>
    private void OnServiceCreated(object sender, EventArrivedEventArgs e)
    {
        try
        {
            // Если мониторинг на паузе, дропаем событие мгновенно
            if (_coordinator.IsPaused)
                return;

            using var targetObj = e.NewEvent["TargetInstance"] as ManagementBaseObject;
            if (targetObj is null) return;

            var name = targetObj["Name"]?.ToString() ?? string.Empty;
            var pathName = targetObj["PathName"]?.ToString() ?? string.Empty;
            var displayName = targetObj["DisplayName"]?.ToString() ?? string.Empty;
            // A created service with a non-Auto StartMode also reaches this handler, since the
            // creation query does not filter on it; such events end at the check below.
            var startMode = targetObj["StartMode"]?.ToString() ?? string.Empty;

            // Phantom-фильтр: пропускаем события, если служба в реальности не настроена на Auto
            if (!string.Equals(startMode, "Auto", StringComparison.OrdinalIgnoreCase))
                return;

            var filePath = WatcherHelper.ParseServicePath(pathName);

            // Status is left unset here, unlike the initial scan, which derives it from the
            // service state.
            var entry = new StartupEntry
            {
                Name = displayName,
                FilePath = filePath,
                CommandLine = pathName,
                Location = EntryLocation.ServicesRegistry,
                LocationDetail = name
            };
            entry.Id = WatcherHelper.ComputeStableId(entry);
            entry.DetectedAt = DateTime.UtcNow;
            EntryOperations.ResolveAndEnrichEntry(entry, true);

            var rule = _blacklist.MatchEntry(entry);
            if (rule != null)
            {
                // A Notify rule is acted on at once, and the entry never goes through AddOrUpdate;
                // any other matched action marks the entry Blocked and continues.
                if (rule.Action == BlacklistAction.Notify)
                {
                    _blacklist.ApplyBlacklistAction(entry, rule, _store, _notifications);
                    _logger.LogInformation("Blacklist: служба {Name} заблокирована и удалена", name);
                    return;
                }

                entry.Status = EntryStatus.Blocked;
                entry.FromBlacklist = true;
            }

            // A false result from AddOrUpdate ends handling with no log and no message.
            if (!WatcherHelper.AddOrUpdate(_store, _notifications, entry, rule, _blacklist))
                return;

            _logger.LogInformation("New auto-start service detected: {Name}", name);

            // A matched entry that was stored gets the blacklist action instead of an EntryAdded
            // message.
            if (rule != null)
            {
                _blacklist.ApplyBlacklistAction(entry, rule, _store, _notifications);
            }
            else
            {
                _notifications.Enqueue(new PipeMessage
                {
                    Type = "EntryAdded",
                    Payload = System.Text.Json.JsonSerializer.Serialize(entry)
                });
            }
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error processing new service event");
        }
    }
}
