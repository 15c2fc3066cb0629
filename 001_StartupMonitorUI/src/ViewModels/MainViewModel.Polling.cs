/*
 * Handles the polling side of the main view model. It fetches startup entries and blacklist rules
 * from the daemon's pipe client only when the revision moves, reacts to batches of pipe messages,
 * and re-reads the daemon log. LoadDataIfChanged is guarded by the interlocked _isLoading flag and
 * is skipped while _pauseToggling is 1. It replaces _allEntries under _entriesLock, raises
 * NotificationRequested for unseen ids, then applies the blacklist, sorts and filters, using the
 * dispatcher where needed. ProcessBatchUpdate turns entry and blacklist messages into one reload,
 * applies monitoring state, and sends notifications unless SilentMode is on. ReloadLogsAsync swaps
 * _allLogEntries only when a quick comparison finds a difference.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using StartupMonitor.Shared.Diagnostics;
using StartupMonitor.Shared.Models;
using StartupMonitor.UI.Converters;
using StartupMonitor.UI.Services;

namespace StartupMonitor.UI.ViewModels;

public partial class MainViewModel : ObservableObject, IDisposable
{
    /// <summary>
    /// Загружает записи и черный список от демона, если ревизия изменилась.
    /// </summary>
    private async Task LoadDataIfChanged()
    {
        using var scope = ExecutionProfiler.Measure("UI.Main.LoadDataIfChanged");

        // Exchange writes 1 and returns the old value. A result of 1 means another load holds the
        // flag, so this call leaves without touching it.
        if (Interlocked.Exchange(ref _isLoading, 1) == 1)
            return;

        // The flag was just taken but the try/finally is not entered yet, so it has to be released
        // here by hand.
        if (_pauseToggling == 1)
        {
            Interlocked.Exchange(ref _isLoading, 0);
            return;
        }

        try
        {
            try
            {
                // The last stored revision is sent. The reply says whether anything changed, gives
                // the new revision, and may carry a delta list; a null delta falls back to
                // fetching every entry.
                var (changed, revision, delta) = await _pipeClient.GetEntriesDeltaAsync(_entriesRevision);
                if (!changed)
                    return;

                var entries = delta ?? await _pipeClient.GetAllEntriesAsync();
                var rules = await _pipeClient.GetBlacklistAsync();
                // The revision is saved before the empty-list check, so an empty reply still
                // counts as seen for the next delta request.
                _entriesRevision = revision;

                // A reply with zero entries never overwrites the current list; only the existing
                // count is logged.
                if (entries.Count == 0)
                {
                    int currentCount;
                    lock (_entriesLock)
                    {
                        currentCount = _allEntries.Count;
                    }
                    App.Log($"LoadDataIfChanged: сервис вернул 0 записей — пропускаю, чтобы не затереть {currentCount} записей");
                    return;
                }

                if (HasChanges(entries, rules))
                {
                    int previousCount;
                    lock (_entriesLock)
                    {
                        previousCount = _allEntries.Count;
                    }
                    App.Log($"LoadDataIfChanged: изменения — было {previousCount}, стало {entries.Count} записей");

                    // This id set becomes _previousEntryIds, which the next poll uses to tell
                    // which entries are new.
                    var newIds = entries.Select(e => e.Id).ToHashSet();

                    // On the first poll every entry would look new, so no notifications are sent
                    // then. Example: previous ids {a,b} and new ids {a,b,c} give one notification,
                    // for c.
                    if (NotifyOnNewEntry && !_isFirstPoll && !SilentMode)
                    {
                        foreach (var entry in entries)
                        {
                            if (!_previousEntryIds.Contains(entry.Id))
                            {
                                // The converter is called directly to get the location's display
                                // text; a non-string result falls back to the localized unknown
                                // label.
                                var location = new LocationToDisplayConverter().Convert(entry.Location, typeof(string), null!, CultureInfo.CurrentUICulture) as string
                                    ?? LocalizationService.Instance.LocUnknown;
                                NotificationRequested?.Invoke(
                                    LocalizationService.Instance.NotifTitle,
                                    entry.Name + " (" + location + ")",
                                    entry.Id);
                            }
                        }
                    }

                    _isFirstPoll = false;
                    lock (_entriesLock)
                    {
                        _allEntries = entries;
                    }
                    _previousEntryIds = newIds;
                    // Blacklist rules are applied and the list is sorted before filtering runs, so
                    // the filter works on the updated list.
                    ApplyBlacklistToEntries(rules.ToList());
                    ApplySort();

                    var dispatcher = Application.Current?.Dispatcher;
                    // Off the UI thread, the filter and the Blacklist replacement run
                    // synchronously on the dispatcher, while the stats refresh is only queued.
                    if (dispatcher != null && !dispatcher.CheckAccess())
                    {
                        dispatcher.Invoke(() =>
                        {
                            ApplyFilter();
                            Blacklist = new ObservableCollection<BlacklistRule>(rules);
                        });
                        Application.Current?.Dispatcher?.InvokeAsync(() => RefreshStats());
                    }
                    else
                    {
                        ApplyFilter();
                        Blacklist = new ObservableCollection<BlacklistRule>(rules);
                        if (dispatcher != null)
                        {
                            dispatcher.InvokeAsync(() => RefreshStats());
                        }
                        else
                        {
                            // With no application dispatcher available, the stats are refreshed
                            // inline on the current thread.
                            RefreshStats();
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                App.Log("LoadDataIfChanged: ошибка — " + ex.Message);
            }
        }
        finally
        {
            // Runs on every exit, including errors and early returns, so the next poll can take
            // the flag.
            _isLoading = 0;
        }
    }

    /// <summary>
    /// Обрабатывает пакет сообщений от демона.
    /// </summary>
    private async void ProcessBatchUpdate(List<PipeMessage> batch)
    {
        try
        {
            // Any entry or blacklist message leads to a single reload for the whole batch rather
            // than one per message.
            if (batch.Any(m => m.Type == "EntryAdded" || m.Type == "EntryModified" || m.Type == "EntryDeleted" || m.Type == "BlacklistMatch"))
            {
                await LoadDataIfChanged();
            }

            foreach (var message in batch.Where(m => m.Type == "MonitoringStateChanged"))
            {
                try
                {
                    // Only this payload is read with case-insensitive property names; the other
                    // payloads below use default options.
                    var options = new JsonSerializerOptions { PropertyNameCaseInsensitive = true };
                    var data = JsonSerializer.Deserialize<MonitoringStatePayload>(message.Payload, options);
                    if (data != null)
                    {
                        App.Log($"[EventPipe] MonitoringStateChanged received: IsPaused={data.IsPaused}");
                        if (Application.Current?.Dispatcher != null)
                        {
                            // The UI-thread update is awaited, so several state messages in one
                            // batch are applied in order.
                            await Application.Current.Dispatcher.InvokeAsync(() =>
                            {
                                IsMonitoringPaused = data.IsPaused;
                            });
                        }
                        else
                        {
                            IsMonitoringPaused = data.IsPaused;
                        }
                    }
                }
                catch (Exception ex)
                {
                    App.Log("Ошибка обработки MonitoringStateChanged: " + ex.Message);
                }
            }

            // Silent mode suppresses only the notifications below; the reload and monitoring state
            // above have already been handled.
            if (SilentMode)
                return;

            foreach (var message in batch.Where(m => m.Type == "BlacklistMatch"))
            {
                try
                {
                    // A payload that fails to parse is skipped by the empty catch, and the other
                    // messages in the batch are still processed.
                    var entry = JsonSerializer.Deserialize<StartupEntry>(message.Payload);
                    if (entry == null)
                        continue;

                    NotificationRequested?.Invoke(
                        LocalizationService.Instance.BlacklistNotifTitle,
                        LocalizationService.Instance.GetBlacklistNotifText(entry.Name ?? ""),
                        entry.Id);
                }
                catch
                {
                }
            }

            foreach (var message in batch.Where(m => m.Type == "ActionNotice"))
            {
                try
                {
                    var payload = JsonSerializer.Deserialize<ActionNoticePayload>(message.Payload);
                    if (payload == null)
                        continue;

                    // An update-available notice goes to HandleUpdateAvailableNoticeAsync on the
                    // dispatcher. Every other action becomes a generic notification with an empty
                    // id.
                    if (payload.Action == "update_available")
                    {
                        Application.Current?.Dispatcher?.InvokeAsync(() => HandleUpdateAvailableNoticeAsync(payload));
                    }
                    else
                    {
                        NotificationRequested?.Invoke(
                            LocalizationService.Instance.ActionNotifTitle,
                            LocalizationService.Instance.GetActionNotifText(payload.Action, payload.Name ?? ""),
                            string.Empty);
                    }
                }
                catch
                {
                }
            }
        }
        catch (Exception ex)
        {
            App.Log("ProcessBatchUpdate: " + ex.Message);
        }
    }

    /// <summary>
    /// Перечитывает лог демона в фоне и обновляет список, если он изменился.
    /// </summary>
    private async Task ReloadLogsAsync()
    {
        try
        {
            var baseDir = AppContext.BaseDirectory;
            // The files are read inside Task.Run so the caller's thread is not held by disk I/O.
            var logs = await Task.Run(() =>
            {
                var loaded = LogReaderService.ReadAllLogs(baseDir);
                if (loaded.Count > 0)
                    return loaded;

                // When no log lines are found, a single Debug entry is returned instead. It
                // records the base directory, the path looked at and the count, so the view shows
                // why nothing was loaded.
                var logInfo = "[Init] BaseDirectory: " + baseDir + "\n";
                logInfo += "[Init] File path: " + (LogReaderService.FindLatestServiceLog(baseDir) ?? System.IO.Path.Combine(baseDir, "logs")) + "\n";
                logInfo += "[Init] Loaded entries: " + loaded.Count;
                return new List<LogEntry>
                {
                    new LogEntry
                    {
                        Id = Guid.NewGuid().ToString(),
                        Timestamp = DateTime.Now,
                        Level = "Debug",
                        Message = logInfo,
                        FullLine = logInfo
                    }
                };
            });

            // Only the count and the first and last FullLine are compared. For example, 120
            // entries against 120 with matching ends counts as unchanged and skips the refilter.
            if (_allLogEntries.Count > 0
                && logs.Count == _allLogEntries.Count
                && string.Equals(logs[0].FullLine, _allLogEntries[0].FullLine, StringComparison.Ordinal)
                && string.Equals(logs[logs.Count - 1].FullLine, _allLogEntries[_allLogEntries.Count - 1].FullLine, StringComparison.Ordinal))
            {
                return;
            }

            _allLogEntries = logs;
            // The filter runs synchronously on the dispatcher because the filtered list is built
            // for the view.
            Application.Current?.Dispatcher?.Invoke(() => ApplyLogFilter());
        }
        catch
        {
        }
    }
}

/// <summary>
/// Pairs a mode code with the text shown for it.
/// </summary>
public record AutonomousDecisionModeOption(string Code, string Display);
