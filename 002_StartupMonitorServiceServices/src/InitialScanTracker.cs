/*
 * Counts down a fixed number of completion signals (five by default) and completes a shared task
 * when the last one arrives, so callers can either await the end of the initial scan or poll for
 * it.
 */
namespace StartupMonitor.Service.Services;

public class InitialScanTracker
{
    private int _remaining;
    private readonly TaskCompletionSource _completion = new();

    public string CurrentStage { get; set; } = "Ожидание запуска сканирования...";

    public InitialScanTracker(int watchersCount = 5)
    {
        _remaining = watchersCount;
    }

    public bool IsCompleted => _remaining <= 0 || _completion.Task.IsCompleted;

    public void MarkCompleted()
    {
        CurrentStage = "Завершено";
        // Only the call that brings the count to exactly zero completes the task. Extra calls push
        // the count below zero, and IsCompleted still reports true for them.
        if (Interlocked.Decrement(ref _remaining) == 0)
        {
            _completion.TrySetResult();
        }
    }

    public Task WaitAsync()
    {
        return _completion.Task;
    }
}
