namespace StartupMonitor.Service.Services.Runtime;

/// <summary>
/// Шлюз активности: счётчик потребителей плюс семафор пробуждения.
/// Пока есть хотя бы один потребитель, шлюз считается активным.
/// Переход неактивно→активно (через <see cref="AddConsumer"/> или
/// <see cref="SetActive"/>) и сброс активности через <see cref="SetActive"/>
/// роняют семафор, чтобы ожидающий цикл сразу перепланировал проход,
/// а не дожидался конца текущего интервала.
///
/// Активность ведётся счётчиком, а не флагом: каждое соединение
/// добавляет и снимает свой +1/-1 через <see cref="AddConsumer"/> и
/// <see cref="RemoveConsumer"/>, поэтому закрытие одного соединения не
/// сбрасывает активность, пока есть другие. Для вызывателей, которые
/// управляют активностью как флагом, остаётся <see cref="SetActive"/>.
/// </summary>
public sealed class ActivityGate : IDisposable
{
    // Число потребителей прямо сейчас. 0 = неактивен.
    private int _consumers;

    // Ёмкость 1: повторный Pulse при уже выставленном сигнале ничего не меняет.
    private readonly SemaphoreSlim _wake = new(0, 1);
    private bool _disposed;

    /// <summary>
    /// Сейчас есть хотя бы один потребитель (или активность была задана
    /// через <see cref="SetActive"/>).
    /// </summary>
    public bool IsActive => Volatile.Read(ref _consumers) > 0;

    /// <summary>Текущее число потребителей (для логов и отладки).</summary>
    public int ConsumerCount => Volatile.Read(ref _consumers);

    /// <summary>Подключился потребитель. При переходе 0→1 будит ожидающего.</summary>
    public void AddConsumer()
    {
        // Only the 0→1 transition pulses. A second consumer joining an already active gate leaves
        // the waiting loop on its current interval.
        if (Interlocked.Increment(ref _consumers) == 1)
        {
            Pulse();
        }
    }

    /// <summary>
    /// Отключился потребитель. Если счётчик ушёл ниже нуля, он
    /// принудительно возвращается в 0. Ожидающего не будит.
    /// </summary>
    public void RemoveConsumer()
    {
        // Clamping to 0 matters because from -1 the next AddConsumer would reach 0, not 1. It
        // would then neither pulse nor make the gate active.
        if (Interlocked.Decrement(ref _consumers) < 0)
        {
            Interlocked.Exchange(ref _consumers, 0);
        }
    }

    /// <summary>
    /// Задать активность как флаг. <paramref name="active"/>=<c>true</c>
    /// переводит счётчик 0→1 (если он уже больше нуля, не меняет его);
    /// <c>false</c> сбрасывает счётчик в 0. При фактической смене состояния
    /// вызывается <see cref="Pulse"/>.
    /// </summary>
    public void SetActive(bool active)
    {
        if (active)
        {
            // Только 0→1: если уже >=1 (например, от другого потребителя), не
            // накручиваем счётчик.
            if (Interlocked.CompareExchange(ref _consumers, 1, 0) == 0)
            {
                Pulse();
            }
        }
        else
        {
            // Exchange returns the previous count. The pulse fires only when the gate really was
            // active, so resetting an idle gate wakes nobody.
            var prev = Interlocked.Exchange(ref _consumers, 0);
            if (prev != 0)
            {
                Pulse();
            }
        }
    }

    /// <summary>
    /// Роняет семафор «была смена активности». После Dispose ничего не делает.
    /// </summary>
    public void Pulse()
    {
        if (_disposed)
        {
            return;
        }

        try
        {
            // This check skips Release while a signal is already pending. With capacity 1 a second
            // Release throws SemaphoreFullException, which the catch below absorbs when two
            // callers pass the check together.
            if (_wake.CurrentCount == 0)
            {
                _wake.Release();
            }
        }
        catch (SemaphoreFullException)
        {
            // Параллельный Pulse уже выставил сигнал.
        }
        catch (ObjectDisposedException)
        {
            // Dispose гонится с Pulse: сигнал больше никому не нужен.
        }
    }

    /// <summary>
    /// Ждёт пробуждения (смены активности) либо истечения таймаута. Возвращает
    /// true при пробуждении, false — по таймауту.
    /// </summary>
    public Task<bool> WaitAsync(TimeSpan timeout, CancellationToken ct)
        => _wake.WaitAsync(timeout, ct);

    /// <summary>Освобождает семафор.</summary>
    public void Dispose()
    {
        if (_disposed)
        {
            return;
        }

        // The flag is set before disposing, so later Pulse calls return early instead of touching
        // the disposed semaphore.
        _disposed = true;
        _wake.Dispose();
    }
}
