/*
 * Schedules postponed launches of startup entries and exposes the commands that set, cancel or
 * bypass such a postponement. SetDelayed takes the entry out of normal autostart, marks it Delayed
 * in JsonDataStore and starts a thread-pool timer through ScheduleEntry. When the timer fires it
 * reads the store again and launches only if the entry is still Delayed. Host start schedules
 * every Delayed entry and host stop cancels every pending timer. Each state change writes a
 * history record and queues an ActionNotice message on NotificationService.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using StartupMonitor.Service;
using StartupMonitor.Shared.Models;

namespace StartupMonitor.Service.Services.Delayed;

public class DelayedStartupManager : IHostedService
{
    private readonly JsonDataStore _store;
    private readonly ILogger<DelayedStartupManager> _logger;
    private readonly NotificationService _notifications;

    /// <summary>
    /// One cancellation source per entry id for its pending timer; at most one timer per entry
    /// exists because ScheduleEntry cancels the previous source before adding a new one.
    /// </summary>
    private readonly ConcurrentDictionary<string, CancellationTokenSource> _scheduledTasks = new();
    /// <summary>
    /// Entry id mapped to the UTC time of its last successful launch, written both by the timer and
    /// by LaunchNow.
    /// </summary>
    private readonly ConcurrentDictionary<string, DateTime> _launchedThisSession = new();

    public DelayedStartupManager(JsonDataStore store, ILogger<DelayedStartupManager> logger, NotificationService notifications)
    {
        _store = store;
        _logger = logger;
        _notifications = notifications;
    }

    public Task StartAsync(CancellationToken cancellationToken)
    {
        _logger.LogInformation("Инициализация менеджера отложенного запуска (Delayed Startup)");
        // Only starts timers on the thread pool and does not wait for them, so host start is not
        // held up by the delays.
        ScheduleAllDelayedEntries();
        return Task.CompletedTask;
    }

    public Task StopAsync(CancellationToken cancellationToken)
    {
        _logger.LogInformation("Остановка менеджера отложенного запуска");
        // Without this, timers could still fire and launch programs after the host has begun
        // shutting down.
        CancelAllScheduled();
        return Task.CompletedTask;
    }

    /// <summary>
    /// Установить отложенный запуск для записи автозагрузки.
    /// </summary>
    public (bool success, string? error) SetDelayed(string entryId, int delaySeconds)
    {
        // Loads the whole config and looks the entry up by id; the same entry object is changed
        // and written back through UpdateEntry below.
        var config = _store.Load();
        var entry = config.Entries.FirstOrDefault(e => e.Id == entryId);

        if (entry == null)
            return (false, "Запись не найдена в базе данных.");

        if (entry.Status == EntryStatus.Blocked)
            return (false, "Запись заблокирована Чёрным списком. Сначала снимите блокировку.");

        // Entries of the service itself and protected system entries are refused before anything
        // in the system is changed.
        if (EntryOperations.IsSelfEntry(entry) || StartupMonitor.Shared.Helpers.SystemProtectionHelper.IsProtectedSystemEntry(entry))
            return (false, "Защищённые системные и служебные компоненты Windows нельзя переводить в отложенный запуск.");

        // Out-of-range delays are pulled into 5..600 seconds rather than rejected: 3 becomes 5 and
        // 900 becomes 600.
        int clampedDelay = Math.Clamp(delaySeconds, 5, 600);

        // Only an Enabled entry is removed from normal autostart, so the program is not started
        // twice at logon; entries in other states go straight to Delayed.
        if (entry.Status == EntryStatus.Enabled)
        {
            var result = EntryOperations.DisableFromSystem(entry);
            // A failed disable only logs a warning and the entry still becomes Delayed; a failure
            // that carries no error text is not logged at all.
            if (!result.success && !string.IsNullOrEmpty(result.error))
            {
                _logger.LogWarning("Предупреждение при отключении автозапуска для отложенного режима '{Name}': {Error}", entry.Name, result.error);
            }
        }

        entry.Status = EntryStatus.Delayed;
        entry.DelaySeconds = clampedDelay;
        _store.UpdateEntry(entry);

        _store.AddHistory(new HistoryEntry
        {
            EntryName = entry.Name,
            EntryPath = entry.FilePath,
            Location = entry.Location.ToString(),
            ChangeType = "DelayedSet",
            Action = $"Установлен отложенный запуск: задержка {clampedDelay} сек.",
            Timestamp = DateTime.UtcNow
        });

        // Scheduled after the store update because the timer re-reads the store when it fires and
        // needs the Delayed status there.
        ScheduleEntry(entry);

        _notifications.Enqueue(new PipeMessage {
            Type = "ActionNotice",
            Payload = System.Text.Json.JsonSerializer.Serialize(new ActionNoticePayload(entry.Name, "delayedSet"))
        });
        return (true, null);
    }

    /// <summary>
    /// Отменить отложенный запуск и вернуть программу в обычный автозапуск.
    /// </summary>
    public (bool success, string? error) CancelDelayed(string entryId)
    {
        var config = _store.Load();
        var entry = config.Entries.FirstOrDefault(e => e.Id == entryId);

        if (entry == null)
            return (false, "Запись не найдена в базе данных.");

        if (entry.Status != EntryStatus.Delayed)
            return (false, "Запись не находится в режиме отложенного запуска.");

        // Cancelling the timer first keeps it from launching the program while the entry is being
        // put back into normal autostart.
        CancelScheduled(entry.Id);

        var enableResult = EntryOperations.EnableFromSystem(entry);
        if (!enableResult.success && !string.IsNullOrEmpty(enableResult.error))
        {
            _logger.LogWarning("Предупреждение при восстановлении автозапуска для '{Name}': {Error}", entry.Name, enableResult.error);
        }

        // The status becomes Enabled even when EnableFromSystem failed; that failure only produces
        // a warning.
        entry.Status = EntryStatus.Enabled;
        _store.UpdateEntry(entry);

        _store.AddHistory(new HistoryEntry
        {
            EntryName = entry.Name,
            EntryPath = entry.FilePath,
            Location = entry.Location.ToString(),
            ChangeType = "DelayedCanceled",
            Action = "Отложенный запуск отменён, программа возвращена в обычный автозапуск.",
            Timestamp = DateTime.UtcNow
        });

        _notifications.Enqueue(new PipeMessage {
            Type = "ActionNotice",
            Payload = System.Text.Json.JsonSerializer.Serialize(new ActionNoticePayload(entry.Name, "delayedCanceled"))
        });
        return (true, null);
    }

    /// <summary>
    /// Немедленный ручной запуск программы вне зависимости от статуса таймера отложенного запуска.
    /// </summary>
    public (bool success, string? error) LaunchNow(string entryId)
    {
        var config = _store.Load();
        var entry = config.Entries.FirstOrDefault(e => e.Id == entryId);

        if (entry == null)
            return (false, "Запись не найдена в базе данных.");

        // Launches whatever the entry's status is and does not touch any pending timer, so a
        // Delayed entry may be launched again when its timer fires.
        var (success, error, launchedPid) = UserSessionLauncher.Launch(entry.FilePath, entry.CommandLine, _logger);

        if (success)
        {
            _launchedThisSession[entry.Id] = DateTime.UtcNow;
            _store.AddHistory(new HistoryEntry {
                EntryName = entry.Name,
                EntryPath = entry.FilePath,
                Location = entry.Location.ToString(),
                ChangeType = "DelayedManualLaunch",
                Action = $"Выполнен ручной запуск программы (PID {launchedPid})",
                Timestamp = DateTime.UtcNow
            });
            _notifications.Enqueue(new PipeMessage {
                Type = "ActionNotice",
                Payload = System.Text.Json.JsonSerializer.Serialize(new ActionNoticePayload(entry.Name, "delayedManualLaunch"))
            });
            // On success the second tuple item holds a message for the caller instead of an error.
            return (true, $"Программа '{entry.Name}' успешно запущена (PID {launchedPid})");
        }

        return (false, $"Не удалось запустить '{entry.Name}': {error}");
    }

    /// <summary>
    /// Планирование всех отложенных записей при запуске сервиса или перезагрузке списка.
    /// </summary>
    public void ScheduleAllDelayedEntries()
    {
        var config = _store.Load();
        // Also used when the entry list is reloaded; because ScheduleEntry replaces existing
        // timers, every Delayed entry starts its full delay again from now.
        var delayedEntries = config.Entries.Where(e => e.Status == EntryStatus.Delayed).ToList();

        if (delayedEntries.Count == 0)
        {
            _logger.LogInformation("Отложенных записей автозапуска не обнаружено");
            return;
        }

        _logger.LogInformation("Найдено {Count} отложенных записей. Запуск планировщика...", delayedEntries.Count);

        foreach (var entry in delayedEntries)
        {
            ScheduleEntry(entry);
        }
    }

    /// <summary>
    /// Запускает таймер для конкретной записи.
    /// </summary>
    private void ScheduleEntry(StartupEntry entry)
    {
        // Rescheduling an entry that already has a timer restarts it from the full delay instead
        // of adding a second timer.
        CancelScheduled(entry.Id);

        var cts = new CancellationTokenSource();
        _scheduledTasks[entry.Id] = cts;

        _ = Task.Run(async () =>
        {
            try
            {
                // Delays loaded from the store bypass the clamp in SetDelayed, so a floor of 5
                // seconds is applied here too; the log line shows the stored value.
                var delay = TimeSpan.FromSeconds(Math.Max(5, entry.DelaySeconds));
                _logger.LogInformation("Отложенный запуск для '{Name}' запланирован через {Delay} сек", entry.Name, entry.DelaySeconds);

                // Cancelling cts ends this wait with OperationCanceledException, which is handled
                // by the catch below.
                await Task.Delay(delay, cts.Token);

                // The entry captured when the timer was scheduled may be stale, so the current
                // record decides whether to launch and supplies the path and command line.
                var freshConfig = _store.Load();
                var freshEntry = freshConfig.Entries.FirstOrDefault(e => e.Id == entry.Id);

                // A timer whose entry was deleted or moved out of Delayed meanwhile ends without
                // launching.
                if (freshEntry == null || freshEntry.Status != EntryStatus.Delayed)
                {
                    _logger.LogInformation("Отложенный запуск для '{Name}' отменён (статус изменился)", entry.Name);
                    return;
                }

                var (success, error, launchedPid) = UserSessionLauncher.Launch(freshEntry.FilePath, freshEntry.CommandLine, _logger);

                if (success)
                {
                    _launchedThisSession[freshEntry.Id] = DateTime.UtcNow;
                    _logger.LogInformation("Отложенный запуск '{Name}' успешно произведён (PID {Pid})", freshEntry.Name, launchedPid);
                    _store.AddHistory(new HistoryEntry
                    {
                        EntryName = freshEntry.Name,
                        EntryPath = freshEntry.FilePath,
                        Location = freshEntry.Location.ToString(),
                        ChangeType = "DelayedLaunch",
                        Action = $"Программа запущена по расписанию через {freshEntry.DelaySeconds}с (PID {launchedPid})",
                        Timestamp = DateTime.UtcNow
                    });
                    _notifications.Enqueue(new PipeMessage {
                        Type = "ActionNotice",
                        Payload = System.Text.Json.JsonSerializer.Serialize(new ActionNoticePayload(freshEntry.Name, "delayedLaunched"))
                    });
                }
                else
                {
                    // A failed launch is only logged; it writes no history record and sends no
                    // notification.
                    _logger.LogWarning("Не удалось запустить отложенную программу '{Name}': {Message}", freshEntry.Name, error);
                }
            }
            catch (OperationCanceledException)
            {
                _logger.LogDebug("Таймер отложенного запуска для '{Name}' отменён", entry.Name);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Исключение при выполнении отложенного запуска '{Name}'", entry.Name);
            }
            finally
            {
                // Removes the pair only if the stored source is still this cts, so a newer timer
                // added by rescheduling stays registered.
                _scheduledTasks.TryRemove(new KeyValuePair<string, CancellationTokenSource>(entry.Id, cts));
                cts.Dispose();
            }
        });
    }

    private void CancelScheduled(string entryId)
    {
        if (_scheduledTasks.TryRemove(entryId, out var cts))
        {
            // Disposing here while the task's finally also disposes is allowed, because disposing
            // a CancellationTokenSource more than once is permitted.
            try { cts.Cancel(); cts.Dispose(); } catch { /* already disposed */ }
        }
    }

    private void CancelAllScheduled()
    {
        // Takes a snapshot of the keys because CancelScheduled removes entries from the dictionary
        // during the loop.
        foreach (var id in _scheduledTasks.Keys.ToList())
        {
            CancelScheduled(id);
        }
    }
}
