/*
 * Finds Windows Task Scheduler tasks that run a program at logon or boot and records them as
 * startup entries in the JSON store. ExecuteAsync connects once, runs a one-time scan on a
 * thread-pool thread, marks the shared scan tracker complete, then polls until cancelled. Each
 * poll walks the folder tree, adds tasks whose path is not yet stored, and fills in missing
 * command lines or file paths on stored ones. One lazily created TaskService is shared by every
 * step; after a failure it is disposed and set to null so the next use reconnects.
 */
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Microsoft.Win32.TaskScheduler;
using Task = System.Threading.Tasks.Task;
using StartupMonitor.Shared.Diagnostics;
using StartupMonitor.Shared.Helpers;
using StartupMonitor.Shared.Models;
using System.Text.Json;

namespace StartupMonitor.Service.Services;

public class TaskSchedulerWatcher : BackgroundService
{
    private readonly JsonDataStore _store;
    private readonly BlacklistManager _blacklist;
    private readonly NotificationService _notifications;
    private readonly ILogger<TaskSchedulerWatcher> _logger;
    private readonly InitialScanTracker _tracker;
    private readonly MonitoringStateCoordinator _coordinator;
    /// <summary>
    /// Created on first use by GetOrCreateTaskService. The scan, poll and enumeration error
    /// handlers reset it to null to force a fresh connection.
    /// </summary>
    private TaskService? _taskService;

    public TaskSchedulerWatcher(
        JsonDataStore store,
        BlacklistManager blacklist,
        NotificationService notifications,
        ILogger<TaskSchedulerWatcher> logger,
        InitialScanTracker tracker,
        MonitoringStateCoordinator coordinator)
    {
        _store = store;
        _blacklist = blacklist;
        _notifications = notifications;
        _logger = logger;
        _tracker = tracker;
        _coordinator = coordinator;
    }

    /// <summary>
    /// Exceptions from disposing the connection are swallowed so that base.Dispose always runs.
    /// </summary>
    public override void Dispose()
    {
        try { _taskService?.Dispose(); } catch { }
        _taskService = null;
        base.Dispose();
    }

    private TaskService GetOrCreateTaskService()
    {
        _taskService ??= new TaskService();
        return _taskService;
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        try
        {
            _logger.LogInformation("TaskSchedulerWatcher started");

            _tracker.CurrentStage = "Сканирование планировщика задач...";

            try
            {
                // Connects up front. On failure the tracker is still marked completed before
                // returning, as on every exit path of this method, and no polling starts.
                GetOrCreateTaskService();
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Не удалось подключиться к планировщику задач, TaskSchedulerWatcher остановлен");
                _tracker.MarkCompleted();
                return;
            }

            await InitialScan(stoppingToken);
            // Marked after the initial scan and before polling, because PollForChanges only
            // returns on cancellation.
            _tracker.MarkCompleted();
            await PollForChanges(stoppingToken);
        }
        catch (OperationCanceledException) when (stoppingToken.IsCancellationRequested)
        {
            // Only cancellation caused by the stopping token counts as a normal stop. Any other
            // OperationCanceledException falls through to the general handler below.
            _logger.LogInformation("TaskSchedulerWatcher штатно остановлен");
            _tracker.MarkCompleted();
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "TaskSchedulerWatcher аварийно завершился");
            _tracker.MarkCompleted();
        }
    }

    private Task InitialScan(CancellationToken ct)
    {
        // Passing ct means a token cancelled before the work starts yields a cancelled task.
        // Awaiting it throws OperationCanceledException, which ExecuteAsync handles.
        return Task.Run(() =>
        {
            using var _scanScope = ExecutionProfiler.Profile("Service.TaskSchedulerScan");
            try
            {
                var ts = GetOrCreateTaskService();

                // Uses the library's AllTasks enumeration, while polling walks the folders itself
                // through GetAllTasksWithHidden.
                var scanned = ts.AllTasks;

                if (scanned == null) return;

                foreach (var task in scanned)
                {
                    try
                    {
                        // The check sits inside the try so the finally still disposes the current
                        // task before the loop breaks.
                        if (ct.IsCancellationRequested) break;
                        if (!IsStartupTask(task)) continue;
                        ProcessTask(task);
                    }
                    finally
                    {
                        try { task.Dispose(); } catch { }
                    }
                }

                _logger.LogInformation("Task Scheduler initial scan complete");
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Failed to scan Task Scheduler");

                // The error is logged, not rethrown, so ExecuteAsync still marks the tracker
                // complete and starts polling, and the next call reconnects.
                try { _taskService?.Dispose(); } catch { }
                _taskService = null;
            }
        }, ct);
    }

    private async Task PollForChanges(CancellationToken ct)
    {
        // Counts consecutive polls that neither added nor repaired an entry. It drives the backoff
        // below.
        int noChangeCount = 0;

        while (!ct.IsCancellationRequested)
        {
            // While paused, the loop rechecks every 5 s without scanning, and noChangeCount stays
            // as it was.
            if (_coordinator.IsPaused)
            {
                await Task.Delay(5000, ct).ConfigureAwait(false);
                continue;
            }

            await CpuUsageHelper.WaitForCpuHeadroomAsync(
                60d,
                500,
                5000,
                ct).ConfigureAwait(false);

            // Applied after the awaited wait, so it affects whichever thread resumed the loop.
            CpuUsageHelper.AssignCurrentThreadToIdealCore(-1);
            CpuUsageHelper.SetCurrentThreadLowPriority();

            List<Microsoft.Win32.TaskScheduler.Task>? tasks = null;
            bool hasNewOrChanged = false;

            try
            {
                tasks = GetAllTasksWithHidden();

                if (tasks is null)
                {
                    // The enumeration failed completely. The loop retries in 30 s; noChangeCount
                    // is not changed and the finally has nothing to dispose.
                    await Task.Delay(30_000, ct).ConfigureAwait(false);
                    continue;
                }

                int count = 0;
                foreach (var task in tasks)
                {
                    // The throw is caught below and ends the loop. The finally still disposes
                    // every collected task.
                    ct.ThrowIfCancellationRequested();

                    // Every 20th task, for example the 20th, 40th and 60th, pauses for 5 ms to
                    // spread the scan out.
                    if (++count % 20 == 0)
                        await Task.Delay(5, ct).ConfigureAwait(false);

                    if (!IsStartupTask(task)) continue;

                    var existing = FindByTaskPath(task.Path);
                    if (existing == null)
                    {
                        ProcessTask(task);
                        hasNewOrChanged = true;
                    }
                    else
                    {
                        // A stored entry with no command line gets both CommandLine and FilePath
                        // from the task's first action.
                        if (string.IsNullOrEmpty(existing.CommandLine))
                        {
                            var formatted = FormatTaskAction(task);
                            existing.CommandLine = formatted;
                            existing.FilePath = formatted;
                            _store.UpdateEntry(existing);
                            hasNewOrChanged = true;
                        }
                        else if (string.IsNullOrEmpty(existing.FilePath)
                            || existing.FilePath == existing.Name)
                        {
                            // FilePath equal to the entry name matches what FormatTaskAction
                            // returns when it cannot read an exec action. In that case only
                            // FilePath is refreshed.
                            var formatted = FormatTaskAction(task);
                            existing.FilePath = formatted;
                            _store.UpdateEntry(existing);
                            hasNewOrChanged = true;
                        }
                    }
                }
            }
            catch (OperationCanceledException)
            {
                break;
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "Task Scheduler poll failed");

                // Drops the connection so the next poll reconnects.
                try { _taskService?.Dispose(); } catch { }
                _taskService = null;
            }
            finally
            {
                if (tasks is not null)
                    foreach (var task in tasks)
                        try { task.Dispose(); } catch { }
            }

            // Adaptive backoff: reset to 30s whenever a change was detected,
            // otherwise grow the interval up to 3 min during long idle periods.
            if (hasNewOrChanged)
                noChangeCount = 0;
            else
                noChangeCount++;

            // Quiet-poll counts of 0–2 give 30 s, 3–7 give 60 s and 8 or more give 180 s. For
            // example, after the third consecutive quiet poll the wait becomes 60 s.
            var delay = noChangeCount switch
            {
                < 3 => 30_000,
                < 8 => 60_000,
                _ => 180_000
            };

            await Task.Delay(delay, ct).ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Returns early when an entry with this task path is already stored, so a task seen by both
    /// the scan and a poll is added only once.
    /// </summary>
    private void ProcessTask(Microsoft.Win32.TaskScheduler.Task task)
    {
        try
        {
            var existing = FindByTaskPath(task.Path);

            if (existing != null)
                return;

            var commandLine = FormatTaskAction(task);

            var entry = new StartupEntry
            {
                Name = task.Name,
                FilePath = commandLine,
                Location = EntryLocation.TaskScheduler,
                LocationDetail = task.Path ?? string.Empty,
                CommandLine = commandLine,
                Status = task.Enabled ? EntryStatus.Ok : EntryStatus.Disabled
            };
            // The Id is computed from the fields set above, before enrichment runs.
            entry.Id = WatcherHelper.ComputeStableId(entry);
            entry.DetectedAt = DateTime.UtcNow;
            EntryOperations.ResolveAndEnrichEntry(entry, true);

            // A Block rule hands the entry to ApplyBlacklistAction without adding it here. Any
            // other matching rule stores the entry as a Warning flagged FromBlacklist, then
            // applies the rule's action. Only unmatched entries that AddOrUpdate accepts send an
            // EntryAdded message.
            var matchedRule = _blacklist.MatchEntry(entry);

            if (matchedRule is not null)
            {
                if (matchedRule.Action == BlacklistAction.Block)
                {
                    _blacklist.ApplyBlacklistAction(entry, matchedRule, _store, _notifications);
                    _logger.LogInformation("Blacklist: задача {Name} заблокирована и отключена", task.Name);
                    return;
                }

                entry.Status = EntryStatus.Warning;
                entry.FromBlacklist = true;
            }

            if (!WatcherHelper.AddOrUpdate(_store, _notifications, entry, matchedRule, _blacklist))
                return;

            if (matchedRule is not null)
            {
                _blacklist.ApplyBlacklistAction(entry, matchedRule, _store, _notifications);
                return;
            }

            _notifications.Enqueue(new PipeMessage
            {
                Type = "EntryAdded",
                Payload = JsonSerializer.Serialize(entry)
            });
        }
        catch (Exception ex)
        {
            // Errors are contained per task so one bad task does not stop the scan.
            _logger.LogError(ex, "Failed to process task: {Task}", task.Name);
        }
    }

    /// <summary>
    /// True only when the definition is readable, has at least one ExecAction and has at least one
    /// logon or boot trigger. Any exception while reading counts as false.
    /// </summary>
    private static bool IsStartupTask(Microsoft.Win32.TaskScheduler.Task task)
    {
        try
        {
            var def = task.Definition;
            if (def is null) return false;

            if (!def.Actions.OfType<ExecAction>().Any()) return false;

            return def.Triggers.Any(tr => tr is LogonTrigger or BootTrigger);
        }
        catch { return false; }
    }

    /// <summary>
    /// A null or empty path matches nothing. Otherwise the search is limited to Task Scheduler
    /// entries and compares LocationDetail without regard to case.
    /// </summary>
    private StartupEntry? FindByTaskPath(string? taskPath)
    {
        if (string.IsNullOrEmpty(taskPath)) return null;
        return _store.FindEntry(e =>
            e.Location == EntryLocation.TaskScheduler
            && string.Equals(e.LocationDetail, taskPath, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Walks the folder tree from the root. On any exception it resets the connection and falls
    /// back to AllTasks, returning null only if that also fails. The caller owns and must dispose
    /// the returned tasks.
    /// </summary>
    private List<Microsoft.Win32.TaskScheduler.Task>? GetAllTasksWithHidden()
    {
        try
        {
            var ts = GetOrCreateTaskService();
            using var root = ts.GetFolder("\\");
            if (root is null) return null;
            var tasks = new List<Microsoft.Win32.TaskScheduler.Task>();
            CollectTasks(root, tasks);
            return tasks;
        }
        catch
        {
            try { _taskService?.Dispose(); } catch { }
            _taskService = null;
            try
            {
                var ts = GetOrCreateTaskService();
                return ts.AllTasks?.ToList();
            }
            catch { return null; }
        }
    }

    /// <summary>
    /// Depth-first. A folder that throws is skipped with its remaining subfolders, but tasks
    /// already added stay in the result. Each subfolder is disposed after its recursion.
    /// </summary>
    private static void CollectTasks(TaskFolder folder, List<Microsoft.Win32.TaskScheduler.Task> result)
    {
        try
        {
            foreach (var task in folder.Tasks)
                result.Add(task);

            foreach (var sub in folder.SubFolders)
            {
                try { CollectTasks(sub, result); }
                finally { try { sub.Dispose(); } catch { } }
            }
        }
        catch { /* папка недоступна — пропускаем */ }
    }

    /// <summary>
    /// Reads only the first action, even when a task has several. Outer quotes are trimmed from the
    /// path and spaces from the arguments: a path of "C:\App\run.exe" with arguments " -q " gives
    /// C:\App\run.exe -q.
    /// </summary>
    private static string FormatTaskAction(Microsoft.Win32.TaskScheduler.Task task)
    {
        try
        {
            var firstAction = task.Definition.Actions.FirstOrDefault();
            if (firstAction is ExecAction exec)
            {
                var path = exec.Path?.Trim('"') ?? "";
                var args = exec.Arguments?.Trim() ?? "";
                return string.IsNullOrEmpty(args) ? path : $"{path} {args}";
            }
        }
        catch { /* Definition недоступен — вернём имя задачи */ }
        // Reached when the first action is not an ExecAction or reading the definition threw.
        return task.Name;
    }
}
