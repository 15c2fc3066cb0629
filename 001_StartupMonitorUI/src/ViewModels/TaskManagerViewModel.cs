using System.Collections.ObjectModel;
using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using StartupMonitor.Shared.Models;
using StartupMonitor.UI.Services;

namespace StartupMonitor.UI.ViewModels;

/// <summary>
/// The task manager page: while active it is subscribed to the service's process metrics and
/// keeps the process list of the latest snapshot; its commands act on a process through the service.
/// </summary>
public partial class TaskManagerViewModel : ObservableObject, IDisposable
{
    private readonly PipeClient _pipeClient;

    /// <summary>Asks the window to show the startup entry with this id on the main page.</summary>
    public event Action<string>? LocateStartupEntryRequested;

    /// <summary>Feedback on a process action: (title, text), shown as a tray balloon.</summary>
    public event Action<string, string>? StatusMessageRequested;

    [ObservableProperty]
    private bool _isActive;

    [ObservableProperty]
    private SystemPerformanceSnapshot? _performanceSnapshot;

    /// <summary>The processes of the latest snapshot, ordered by name.</summary>
    public ObservableCollection<ProcessInfo> Processes { get; } = new();

    public TaskManagerViewModel(PipeClient pipeClient)
    {
        _pipeClient = pipeClient;
        _pipeClient.ProcessSnapshotReceived += OnProcessSnapshotReceived;
    }

    /// <summary>
    /// Loads the current snapshot and subscribes to pushed metrics. Repeated calls while active do
    /// nothing, so the window may call it from every visibility change.
    /// </summary>
    public async Task ActivateAsync()
    {
        if (IsActive) return;
        IsActive = true;
        try
        {
            var snapshot = await _pipeClient.GetProcessesAsync();
            if (snapshot != null && IsActive)
            {
                ApplySnapshot(snapshot);
            }
            await _pipeClient.SubscribeProcessMetricsAsync();
            App.Log("TaskManager: подписка на метрики процессов");
        }
        catch (Exception ex)
        {
            App.Log($"TaskManager: ошибка активации: {ex.Message}");
        }
    }

    /// <summary>Unsubscribes from pushed metrics; the last list stays shown.</summary>
    public async Task DeactivateAsync()
    {
        if (!IsActive) return;
        IsActive = false;
        try
        {
            await _pipeClient.UnsubscribeProcessMetricsAsync();
            App.Log("TaskManager: отписка от метрик процессов");
        }
        catch (Exception ex)
        {
            App.Log($"TaskManager: ошибка деактивации: {ex.Message}");
        }
    }

    private void OnProcessSnapshotReceived(object? sender, SystemPerformanceSnapshot snapshot)
    {
        // Pushed from the event pipe's reader task; the list belongs to the UI thread.
        if (!IsActive) return;
        Application.Current?.Dispatcher?.BeginInvoke(() =>
        {
            if (IsActive) ApplySnapshot(snapshot);
        });
    }

    private void ApplySnapshot(SystemPerformanceSnapshot snapshot)
    {
        PerformanceSnapshot = snapshot;

        var ordered = snapshot.Processes
            .OrderBy(p => p.ProcessName, StringComparer.OrdinalIgnoreCase)
            .ThenBy(p => p.Pid)
            .ToList();

        // Rows are replaced in place so the list keeps its scroll position between snapshots.
        for (int i = 0; i < ordered.Count; i++)
        {
            if (i < Processes.Count)
                Processes[i] = ordered[i];
            else
                Processes.Add(ordered[i]);
        }
        while (Processes.Count > ordered.Count)
        {
            Processes.RemoveAt(Processes.Count - 1);
        }
    }

    [RelayCommand]
    private async Task KillProcess(ProcessInfo process)
    {
        var result = await _pipeClient.KillProcessAsync(process.Pid, process.ProcessName);
        Report(LocalizationService.Instance.ActionKillProcess, process, result);
    }

    [RelayCommand]
    private async Task SuspendProcess(ProcessInfo process)
    {
        var result = await _pipeClient.SuspendProcessAsync(process.Pid, process.ProcessName);
        Report(LocalizationService.Instance.ActionSuspendProcess, process, result);
    }

    [RelayCommand]
    private async Task ResumeProcess(ProcessInfo process)
    {
        var result = await _pipeClient.ResumeProcessAsync(process.Pid, process.ProcessName);
        Report(LocalizationService.Instance.ActionResumeProcess, process, result);
    }

    [RelayCommand]
    private async Task BlockProcess(ProcessInfo process)
    {
        var result = await _pipeClient.BlockProcessAsync(process.Pid, process.FilePath, process.ProcessName);
        Report(LocalizationService.Instance.ActionBlockProcess, process, result);
    }

    [RelayCommand]
    private void LocateStartupEntry(ProcessInfo process)
    {
        if (!string.IsNullOrEmpty(process.StartupEntryId))
        {
            LocateStartupEntryRequested?.Invoke(process.StartupEntryId);
        }
    }

    private void Report(string action, ProcessInfo process, ProcessActionResultPayload? result)
    {
        var target = $"{process.ProcessName} (PID {process.Pid})";
        var text = string.IsNullOrWhiteSpace(result?.Message) ? target : $"{target}: {result.Message}";
        App.Log($"TaskManager: {action} {target} → {(result?.Success == true ? "OK" : "ошибка")} {result?.Message}");
        StatusMessageRequested?.Invoke(action, text);
    }

    public void Dispose()
    {
        _pipeClient.ProcessSnapshotReceived -= OnProcessSnapshotReceived;
        IsActive = false;
    }
}
