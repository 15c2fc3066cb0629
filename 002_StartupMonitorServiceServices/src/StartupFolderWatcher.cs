/*
 * Finds the Startup folder of every user profile plus the common Startup folder, scans the files
 * already in them once, then watches the same folders for new or renamed files. Every file,
 * whether found by the scan or by a watcher, goes through ProcessFile. ProcessFile filters the
 * file, builds a StartupEntry, enriches it, checks it against the blacklist, stores it through
 * WatcherHelper.AddOrUpdate and may queue a pipe message. Watchers start only after the scan has
 * ended and the tracker is marked complete. They are disposed when the stopping token cancels.
 */
using StartupMonitor.Shared.Diagnostics;
using System.Text.Json;

using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

using StartupMonitor.Shared.Models;

namespace StartupMonitor.Service.Services;

/// <summary>
/// Watches Autostart folders for file changes.
/// </summary>
public class StartupFolderWatcher : BackgroundService
{
    private readonly JsonDataStore _store;
    private readonly BlacklistManager _blacklist;
    private readonly NotificationService _notifications;
    private readonly ILogger<StartupFolderWatcher> _logger;
    private readonly InitialScanTracker _tracker;
    private readonly MonitoringStateCoordinator _coordinator;
    private readonly List<FileSystemWatcher> _watchers = new();

    public StartupFolderWatcher(
        JsonDataStore store,
        BlacklistManager blacklist,
        NotificationService notifications,
        ILogger<StartupFolderWatcher> logger,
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
    /// Tries three sources for the profile root, in order. A later source is used only if the
    /// earlier result is empty or is not an existing directory. Any subdirectory of the root is
    /// kept only if it has the roaming Startup path. Per-user folders come first and the common
    /// folder comes last.
    /// </summary>
    private static string[] GetAllUserStartupFolders()
    {
        var folders = new List<string>();

        // 1. Первичный путь: читаем ProfilesDirectory из системного реестра
        string? usersBasePath = null;
        try
        {
            using var key = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Windows NT\CurrentVersion\ProfileList");
            var profilesDir = key?.GetValue("ProfilesDirectory")?.ToString();
            if (!string.IsNullOrEmpty(profilesDir))
            {
                usersBasePath = Environment.ExpandEnvironmentVariables(profilesDir);
            }
        }
        catch { /* Fallback */ }

        // 2. Фолбек №1: стандартный API .NET, который гарантирует существующий путь к текущему профилю
        if (string.IsNullOrEmpty(usersBasePath) || !Directory.Exists(usersBasePath))
        {
            var currentProfile = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
            if (!string.IsNullOrEmpty(currentProfile))
            {
                // Takes the parent of the current profile as the root, for example D:\Users\svc
                // gives D:\Users.
                usersBasePath = Path.GetDirectoryName(currentProfile);
            }
        }

        // 3. Фолбек №2: Идем от системного раздела
        if (string.IsNullOrEmpty(usersBasePath) || !Directory.Exists(usersBasePath))
        {
            // Takes the root of the system directory, for example C:\Windows\System32 gives C:\
            // and then C:\Users.
            var systemDrive = Path.GetPathRoot(Environment.SystemDirectory) ?? @"C:\";
            usersBasePath = Path.Combine(systemDrive, "Users");
        }

        // Сканируем пользовательские папки автозагрузки
        if (Directory.Exists(usersBasePath))
        {
            foreach (var userDir in Directory.GetDirectories(usersBasePath))
            {
                var startupPath = Path.Combine(userDir, @"AppData\Roaming\Microsoft\Windows\Start Menu\Programs\Startup");
                if (Directory.Exists(startupPath))
                {
                    folders.Add(startupPath);
                }
            }
        }

        // Глобальная (общая) папка автозагрузки для всех пользователей
        var commonPath = Environment.GetFolderPath(Environment.SpecialFolder.CommonStartup);
        if (!string.IsNullOrEmpty(commonPath) && Directory.Exists(commonPath))
        {
            folders.Add(commonPath);
        }

        return folders.ToArray();
    }

    /// <summary>
    /// A failed scan is logged and does not stop the service. The finally block marks the tracker
    /// complete whether the scan succeeds, throws or is cancelled.
    /// </summary>
    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        _logger.LogInformation("StartupFolderWatcher started");
        _tracker.CurrentStage = "Сканирование папок автозапуска...";

        try
        {
            await InitialScan(stoppingToken);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Startup folders initial scan failed");
        }
        finally
        {
            _tracker.MarkCompleted();
        }

        StartWatching(stoppingToken);

        try
        {
            // Keeps the service alive until stop is requested. Cancellation throws here, and the
            // finally block then disposes every watcher.
            await Task.Delay(Timeout.Infinite, stoppingToken);
        }
        finally
        {
            DisposeWatchers();
        }
    }

    /// <summary>
    /// The token only stops the task from starting. Once running, the loop does not check it.
    /// </summary>
    private Task InitialScan(CancellationToken ct)
    {
        return Task.Run(() =>
        {
            using var scope = ExecutionProfiler.Profile("Service.FolderScan");
            var folders = GetAllUserStartupFolders();
            foreach (var folder in folders)
            {
                // A folder listed earlier may have been removed since.
                if (!Directory.Exists(folder))
                    continue;

                var files = Directory.GetFiles(folder);
                foreach (var file in files)
                {
                    ProcessFile(file, isInitial: true);
                }
            }
            _logger.LogInformation("Startup folders initial scan complete");
        }, ct);
    }

    /// <summary>
    /// Builds the folder list again, so it can differ from the list the scan used. If one folder
    /// fails to be watched, that is logged and the loop goes on to the remaining folders.
    /// </summary>
    private void StartWatching(CancellationToken ct)
    {
        var folders = GetAllUserStartupFolders();
        foreach (var folder in folders)
        {
            if (!Directory.Exists(folder))
                continue;

            try
            {
                // Only top-level file name and creation changes are reported. Created and Renamed
                // events both call ProcessFile as live, non-initial events.
                var watcher = new FileSystemWatcher(folder)
                {
                    IncludeSubdirectories = false,
                    NotifyFilter = NotifyFilters.FileName | NotifyFilters.CreationTime
                };

                watcher.Created += (s, e) =>
                {
                    _logger.LogInformation("New file in startup folder: {File}", e.Name);
                    ProcessFile(e.FullPath);
                };
                watcher.Renamed += (s, e) =>
                {
                    _logger.LogInformation("File moved into startup folder: {File}", e.Name);
                    ProcessFile(e.FullPath);
                };

                watcher.EnableRaisingEvents = true;
                _watchers.Add(watcher);
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "Failed to watch folder: {Folder}", folder);
            }
        }
    }

    private void DisposeWatchers()
    {
        foreach (var watcher in _watchers)
        {
            // Exceptions from Dispose are swallowed so that every watcher still gets its turn, and
            // the list is then cleared.
            try { watcher.Dispose(); }
            catch { }
        }
        _watchers.Clear();
    }

    private void ProcessFile(string filePath, bool isInitial = false)
    {
        try
        {
            // Pausing suppresses only live events. The initial scan still records entries.
            if (!isInitial && _coordinator.IsPaused)
            {
                return;
            }

            if (filePath.EndsWith(".disabled", StringComparison.OrdinalIgnoreCase))
                return;

            var fileName = Path.GetFileName(filePath);
            if (fileName.Equals("desktop.ini", StringComparison.OrdinalIgnoreCase))
                return;

            var info = new FileInfo(filePath);
            // The file can disappear between the event and its handling.
            if (!info.Exists)
                return;

            var entry = new StartupEntry
            {
                Name = info.Name,
                FilePath = info.FullName,
                Location = EntryLocation.StartupFolder,
                LocationDetail = info.DirectoryName ?? string.Empty
            };

            // The stable Id is computed from the name, path and location set above, before
            // enrichment adds more data.
            entry.Id = WatcherHelper.ComputeStableId(entry);
            entry.DetectedAt = DateTime.UtcNow;

            EntryOperations.ResolveAndEnrichEntry(entry, resolveVirusTotal: true);

            var blacklistRule = _blacklist.MatchEntry(entry);
            
            if (blacklistRule != null)
            {
                // During live events a Quarantine rule is handled entirely by
                // ApplyBlacklistAction, and the entry is not stored here. During the initial scan,
                // or for any other action, the entry is instead stored as Blocked and flagged as
                // coming from the blacklist.
                if (!isInitial && blacklistRule.Action == BlacklistAction.Quarantine)
                {
                    _blacklist.ApplyBlacklistAction(entry, blacklistRule, _store, _notifications);
                    return;
                }
                else
                {
                    entry.Status = EntryStatus.Blocked;
                    entry.FromBlacklist = true;
                }
            }

            // When AddOrUpdate returns false, no blacklist action is applied and no message is
            // sent.
            if (!WatcherHelper.AddOrUpdate(_store, _notifications, entry, blacklistRule, _blacklist))
            {
                return;
            }

            // For a live event with a non-quarantine rule, the action runs only after the entry is
            // stored, and no EntryAdded message is sent.
            if (blacklistRule != null && !isInitial)
            {
                _blacklist.ApplyBlacklistAction(entry, blacklistRule, _store, _notifications);
                return;
            }

            // Reached only for entries with no matching rule, or during the initial scan. So a
            // blacklisted file found by the scan is still announced, already marked Blocked.
            _notifications.Enqueue(new PipeMessage
            {
                Type = "EntryAdded",
                Payload = JsonSerializer.Serialize(entry)
            });
        }
        catch (Exception ex)
        {
            // Errors are logged per file, so one bad file does not stop the scan loop or affect
            // later watcher events.
            _logger.LogError(ex, "Failed to process startup file: {File}", filePath);
        }
    }
}
