using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Text.Json;
using System.Threading;
using Serilog;
using StartupMonitor.Service.Services.Remote;
using StartupMonitor.Shared.Models;

namespace StartupMonitor.Service.Services
{
    /// <summary>
    /// Batches pipe notifications and removes repeated events from the same source.
    /// </summary>
    public class NotificationService : IDisposable
    {
        /// <summary>
        /// Выбрано значение 10000:
        /// 1) Ограничивает верхнюю границу памяти (примерно 10000 * средний размер PipeMessage).
        /// 2) Даже очень шумная система обычно не порождает 10000 событий за один flush 200 мс.
        /// 3) При переполнении из очереди удаляется самый старый элемент, что предотвращает разрастание.
        /// </summary>
        public const int MaxQueueCapacity = 10000;

        private static readonly TimeSpan DeduplicationWindow = TimeSpan.FromMinutes(30);
        private static readonly JsonSerializerOptions JsonOptions = new()
        {
            PropertyNameCaseInsensitive = true
        };

        private readonly ConcurrentQueue<PipeMessage> _messageQueue = new();
        /// <summary>
        /// Keys compare case-insensitively, so names that differ only in case share one window.
        /// </summary>
        private readonly ConcurrentDictionary<string, DateTime> _recentNotifications = new(StringComparer.OrdinalIgnoreCase);
        private readonly TimeSpan _coalesceInterval = TimeSpan.FromMilliseconds(200);
        private readonly Timer _timer;
        private readonly InitialScanTracker _tracker;
        private readonly RemoteNotificationService _remoteNotifications;
        private int _isFlushing;

        // Дедупликация: периодическая очистка устаревших записей каждые N операций,
        // чтобы старые ключи не наполняли словарь бесконечно при долгой работе службы.
        // Значение 128 — компромисс: слишком частая очистка создаёт лишние обращения к Dictionary,
        // а слишком редкая — копит stale-записи в памяти.
        private long _dedupOpCounter;
        private const int CleanupEveryOperations = 128;

        public event EventHandler<List<PipeMessage>> MessagesBatchReady;

        /// <param name="tracker">Tracks whether the initial scan has completed.</param>
        /// <param name="remoteNotifications">Optional remote notification service. Если null — только очередь в Named Pipe.</param>
        public NotificationService(InitialScanTracker tracker, RemoteNotificationService remoteNotifications = null)
        {
            _tracker = tracker;
            _remoteNotifications = remoteNotifications;
            // The first flush fires 200 ms after construction, then every 200 ms.
            _timer = new Timer(FlushBatch, null, _coalesceInterval, _coalesceInterval);
        }

        // При переполнении DequeueOldest -> Enqueue: выброшенный элемент — самая старая
        // нотификация, что допустимо: пользователь уже мог получить алерт позже; сохранение
        // свежего события важнее.
        /// <summary>
        /// Adds a message to the queue for delivery to the connected UI.
        /// При переполнении очереди (10000) самая старая нотификация тихо теряется, ошибка не пробрасывается.
        /// </summary>
        public void Enqueue(PipeMessage message)
        {
            // EntryAdded notifications are dropped until the initial scan finishes.
            if (!_tracker.IsCompleted && message.Type == "EntryAdded")
            {
                // EntryAdded is dropped before dedup registration, so an entry seen during the
                // scan records no time and can still alert once the scan completes.
                return;
            }

            if (!TryRegisterNotification(message))
            {
                return;
            }

            if (_messageQueue.Count >= MaxQueueCapacity)
            {
                _messageQueue.TryDequeue(out _);
            }

            _messageQueue.Enqueue(message);

            // Дубль в удалённые уведомления — только после завершения первичного скана
            if (_tracker.IsCompleted && _remoteNotifications != null)
            {
                // This runs on the caller's thread and deserializes the payload a second time. The
                // async notify calls are not awaited here.
                DispatchRemoteNotification(message);
            }
        }

        private bool TryRegisterNotification(PipeMessage message)
        {
            string key = BuildDedupKey(message);
            if (string.IsNullOrEmpty(key))
            {
                // A message with no key is never deduplicated and always passes. That covers an
                // empty payload, an unknown type or a payload that fails to parse.
                return true;
            }

            var now = DateTime.UtcNow;

            // Раз в CleanupEveryOperations операций чистим устаревшие ключи — держит словарь ограниченным
            // при долгоживущей службе, не завися от того какие ключи приходят.
            if ((Interlocked.Increment(ref _dedupOpCounter) % CleanupEveryOperations) == 0)
            {
                CleanupStaleDedupEntries(now);
            }

            // АТОМАРНАЯ регистрация (защита от гонки TryGetValue + TryAdd/TryUpdate):
            // две одновременные нотификации одного сервиса не могут обе пройти.
            while (true)
            {
                // TryUpdate succeeds only if the stored time still equals lastSeen, so only one of
                // two racing callers wins. The loser retries, reads the new time and is
                // suppressed.
                if (_recentNotifications.TryGetValue(key, out var lastSeen))
                {
                    if (now - lastSeen < DeduplicationWindow)
                        return false; // <30min — suppress
                    if (!_recentNotifications.TryUpdate(key, now, lastSeen))
                        continue; // concurrent update — retry
                    return true;
                }
                // If TryAdd fails, another thread added the key first. The loop retries and judges
                // against that thread's time.
                if (_recentNotifications.TryAdd(key, now))
                    break;
            }

            return true;
        }

        /// <summary>
        /// Key used to suppress repeated pipe notifications from the same source.
        /// </summary>
        private static string BuildDedupKey(PipeMessage message)
        {
            try
            {
                if (string.IsNullOrWhiteSpace(message.Payload))
                    return null;

                switch (message.Type)
                {
                    case "BlacklistMatch":
                    {
                        var entry = JsonSerializer.Deserialize<StartupEntry>(message.Payload, JsonOptions);
                        // The command line is part of the key, so the same entry with a changed
                        // command line alerts again. EntryAdded keys use Id alone.
                        return entry == null ? null : "BlacklistMatch:" + entry.Id + ":" + entry.CommandLine;
                    }
                    case "ActionNotice":
                    {
                        var notice = JsonSerializer.Deserialize<ActionNoticePayload>(message.Payload, JsonOptions);
                        return notice == null ? null : "ActionNotice:" + notice.Name + ":" + notice.Action;
                    }
                    case "EntryAdded":
                    {
                        var entry = JsonSerializer.Deserialize<StartupEntry>(message.Payload, JsonOptions);
                        return entry == null ? null : "EntryAdded:" + entry.Id;
                    }
                }
            }
            catch
            {
                // ignored
            }

            return null;
        }

        private void CleanupStaleDedupEntries(DateTime now)
        {
            // Entries are removed only once they are twice the window old, so anything last seen
            // more than 60 minutes ago goes. Keys aged 30 to 60 minutes stay but no longer
            // suppress anything.
            var staleThreshold = now - DeduplicationWindow - DeduplicationWindow;
            foreach (var kvp in _recentNotifications)
            {
                if (kvp.Value < staleThreshold)
                {
                    _recentNotifications.TryRemove(kvp.Key, out _);
                }
            }
        }

        private void DispatchRemoteNotification(PipeMessage message)
        {
            try
            {
                if (message.Type == "EntryAdded" && !string.IsNullOrEmpty(message.Payload))
                {
                    var entry = JsonSerializer.Deserialize<StartupEntry>(message.Payload, JsonOptions);
                    if (entry != null)
                    {
                        // A threat takes precedence, so a threatening new entry sends only the
                        // threat notification.
                        if (entry.ThreatInfo?.HasThreat ?? false)
                            _remoteNotifications.NotifyThreatAsync(entry, entry.ThreatInfo);
                        else
                            _remoteNotifications.NotifyNewEntryAsync(entry);
                    }
                }
                else if (message.Type == "BlacklistMatch" && !string.IsNullOrEmpty(message.Payload))
                {
                    var entry = JsonSerializer.Deserialize<StartupEntry>(message.Payload, JsonOptions);
                    if (entry != null)
                        _remoteNotifications.NotifyBlockedAsync(entry, "Сработало правило Чёрного списка");
                }
                else if (message.Type == "ActionNotice" && !string.IsNullOrEmpty(message.Payload))
                {
                    var notice = JsonSerializer.Deserialize<ActionNoticePayload>(message.Payload, JsonOptions);
                    if (notice != null)
                    {
                        // Only these two actions go to remote channels. Other ActionNotice actions
                        // reach the pipe alone.
                        if (notice.Action == "lockdownBlocked" || notice.Action == "removedAgain")
                        {
                            var reason = notice.Action == "lockdownBlocked" ? "Заблокировано режимом Lockdown (StrictMode)" : "Повторно заблокировано (Чёрный список/удалено)";
                            _remoteNotifications.NotifyBlockedAsync(new StartupEntry { Name = notice.Name }, reason);
                        }
                    }
                }
            }
            catch
            {
                // ignored
            }
        }

        private void FlushBatch(object state)
        {
            // The timer keeps ticking during the scan. Non-EntryAdded messages wait in the queue
            // and go out as one batch after completion.
            if (!_tracker.IsCompleted)
            {
                return;
            }

            if (_messageQueue.IsEmpty)
            {
                return;
            }

            // Timer callbacks can overlap if a flush runs longer than 200 ms. This flag lets only
            // one drain the queue at a time.
            if (Interlocked.CompareExchange(ref _isFlushing, 1, 0) != 0)
            {
                return;
            }

            try
            {
                var batch = new List<PipeMessage>();
                while (_messageQueue.TryDequeue(out var message))
                {
                    batch.Add(message);
                }

                if (batch.Count > 0)
                {
                    try
                    {
                        // The batch is already dequeued, so a handler exception loses it with no
                        // retry.
                        MessagesBatchReady?.Invoke(this, batch);
                    }
                    catch
                    {
                        // ignored
                    }
                }
            }
            finally
            {
                // Если что-то пошло не так, мы обязаны сбросить флаг в 0.
                // Иначе FlushBatch сломается навсегда
                Volatile.Write(ref _isFlushing, 0);
            }
        }

        public void Dispose()
        {
            _timer.Dispose();
        }

    }
}
