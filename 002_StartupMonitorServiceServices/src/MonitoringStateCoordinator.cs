/*
 * Holds the global pause flag for startup monitoring, which starts out with the value stored in
 * settings. SetPaused changes the flag under a lock, saves it to the store and queues the new
 * value. The caller that finds no drain running then publishes queued values outside the lock, so
 * subscribers and the pipe notification see every change in order, and no handler runs while the
 * lock is held. A failure in saving, in a handler or in notifying is logged and does not stop the
 * other steps.
 */
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;
using StartupMonitor.Shared.Models;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace StartupMonitor.Service.Services;

/// <summary>
/// Единый источник правды о глобальном состоянии мониторинга автозагрузок.
/// Любое изменение через <see cref="SetPaused"/> обновляет:
/// - внутреннее состояние <see cref="IsPaused"/>,
/// - сохранённые настройки в <see cref="AppSettings.IsMonitoringPaused"/>,
/// а так же рассылает событие <see cref="StateChanged"/> подкомпонентам и
/// сообщает клиентам через Pipe.
/// </summary>
public class MonitoringStateCoordinator
{
    private volatile bool _isPaused;
    private bool _isDispatching;

    private readonly JsonDataStore _store;
    private readonly NotificationService? _notifications;
    private readonly ILogger<MonitoringStateCoordinator> _logger;

    private readonly object _stateLock = new();
    private readonly Queue<bool> _pendingStates = new();

    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        PropertyNameCaseInsensitive = true,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull
    };

    /// <summary>
    /// true, когда мониторинг автозагрузок на паузе. 
    /// </summary>
    public bool IsPaused => _isPaused;

    public event EventHandler<bool>? StateChanged;

    public MonitoringStateCoordinator(
        JsonDataStore store,
        NotificationService? notifications = null,
        ILogger<MonitoringStateCoordinator>? logger = null)
    {
        _store = store;
        _notifications = notifications;
        _logger = logger ?? NullLogger<MonitoringStateCoordinator>.Instance;

        // A missing configuration, missing settings or a false flag all start the coordinator
        // unpaused.
        _isPaused = store.Load()?.Settings?.IsMonitoringPaused == true;
    }

    public void SetPaused(bool paused)
    {
        lock (_stateLock)
        {
            // Setting the current value again is a no-op: nothing is saved, queued or published.
            if (_isPaused == paused)
            {
                return;
            }

            _isPaused = paused;
            _logger.LogInformation("Глобальный мониторинг автозапуска переключен: IsPaused = {IsPaused}", paused);

            // A failed save is only logged. The in-memory flag has already changed and is still
            // published.
            try
            {
                var config = _store.Load();
                config.Settings.IsMonitoringPaused = paused;
                _store.Save(config);
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "Не удалось сохранить состояние IsMonitoringPaused в настройках");
            }

            _pendingStates.Enqueue(paused);
            // Another call is already draining the queue and will pick up this entry, so this
            // caller returns without publishing.
            if (_isDispatching)
            {
                return;
            }

            _isDispatching = true;
        }

        while (true)
        {
            bool state;
            // The empty check and the reset of _isDispatching happen under the same lock. A value
            // enqueued concurrently is either dequeued by this loop or finds the flag cleared and
            // starts its own drain.
            lock (_stateLock)
            {
                if (_pendingStates.Count == 0)
                {
                    _isDispatching = false;
                    break;
                }

                state = _pendingStates.Dequeue();
            }

            PublishState(state);
        }
    }

    private void PublishState(bool paused)
    {
        var handler = StateChanged;
        if (handler != null)
        {
            // Each subscriber is invoked separately, so one throwing handler does not keep the
            // others from receiving the state.
            foreach (var subscriber in handler.GetInvocationList().Cast<EventHandler<bool>>())
            {
                try
                {
                    subscriber(this, paused);
                }
                catch (Exception ex)
                {
                    _logger.LogWarning(ex, "Исключение в обработчике StateChanged");
                }
            }
        }

        try
        {
            // Without a NotificationService, only the event is raised. The serialized payload
            // omits null properties.
            var payload = new MonitoringStatePayload(paused);
            var message = new PipeMessage
            {
                Type = "MonitoringStateChanged",
                Payload = JsonSerializer.Serialize(payload, JsonOptions)
            };
            _notifications?.Enqueue(message);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Не удалось отправить событие MonitoringStateChanged через Pipe");
        }
    }
}
