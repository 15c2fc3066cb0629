namespace StartupMonitor.Service.Services.Runtime;

using Serilog;

/// <summary>
/// Цикл тиков с активным и простойным интервалом. Смена активности в
/// <see cref="ActivityGate"/> будит цикл немедленно.
/// </summary>
public static class SleepAwareLoop
{
    private static readonly ILogger Log = Serilog.Log.ForContext(typeof(SleepAwareLoop));

    /// <summary>
    /// Крутит тики до отмены: <paramref name="hasWork"/> — дешёвая проверка
    /// наличия работы, <paramref name="body"/> — собственно тик. Пока есть
    /// работа — ждёт активный интервал; когда работы нет — ждёт пробуждения
    /// шлюза, но не дольше <paramref name="idleInterval"/>. После сбоя итерации
    /// повторяет через активный интервал (или 5 секунд, если он не задан).
    /// </summary>
    public static async Task RunAsync(
        ActivityGate gate,
        Func<bool> hasWork,
        TimeSpan activeInterval,
        TimeSpan idleInterval,
        Func<CancellationToken, Task> body,
        CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(gate);
        ArgumentNullException.ThrowIfNull(hasWork);
        ArgumentNullException.ThrowIfNull(body);

        while (!ct.IsCancellationRequested)
        {
            var worked = false;
            var iterationFailed = false;
            try
            {
                worked = hasWork();
                if (worked)
                {
                    await body(ct).ConfigureAwait(false);
                }
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested)
            {
                // Only cancellation of our own token ends the loop here. An
                // OperationCanceledException from any other source falls to the general catch and
                // counts as a failed pass.
                break;
            }
            catch (Exception ex)
            {
                // Сбой итерации не останавливает цикл: следующая попытка
                // делается через активный интервал.
                Log.Warning(ex, "SleepAwareLoop: сбой итерации, повтор через активный интервал");
                iterationFailed = true;
            }

            if (iterationFailed)
            {
                var quickRetry = activeInterval;
                // Zero would retry in a tight spin, and an infinite interval would wait only for a
                // gate change. Five seconds is used instead.
                if (quickRetry <= TimeSpan.Zero || quickRetry == Timeout.InfiniteTimeSpan)
                {
                    quickRetry = TimeSpan.FromSeconds(5);
                }
                try
                {
                    // A gate change still cuts the retry wait short. Whether it woke or timed out,
                    // the next pass runs either way.
                    await gate.WaitAsync(quickRetry, ct).ConfigureAwait(false);
                }
                catch (OperationCanceledException)
                {
                    break;
                }
                continue;
            }

            // When idle, a pulse from activation wakes the loop early, so new work starts without
            // waiting out the whole idle interval.
            var delay = worked ? activeInterval : idleInterval;
            try
            {
                await gate.WaitAsync(delay, ct).ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
                break;
            }
        }
    }
}
