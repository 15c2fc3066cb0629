/*
 * Handles the per-entry actions of the main view model (delaying, launching, blocking, removing,
 * restoring, rating and opening startup entries), plus blacklist editing, audit report export, log
 * watching and network alert polling. Most actions send the request to the background service
 * through _pipeClient first. They then mirror the result in local state (_allEntries, Blacklist,
 * RemovedEntries), and where entry status changes they call RefreshStats before ApplyFilter so
 * counts and the visible list match. Two thread-pool timers run alongside: one reloads logs every
 * 3 seconds, the other polls for network alerts every 2 seconds. The alert poller uses two
 * interlocked flags so that only one poll runs at a time and at most one alert window is open.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Win32;
using StartupMonitor.Shared.Audit;
using StartupMonitor.Shared.Audit.Models;
using StartupMonitor.Shared.Helpers;
using StartupMonitor.Shared.Models;
using StartupMonitor.Shared.Models.Firewall;
using StartupMonitor.UI.Services;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;

namespace StartupMonitor.UI.ViewModels
{
    public partial class MainViewModel : ObservableObject, IDisposable
    {
        /// <summary>
        /// On success the cached entry is switched to Enabled locally rather than reloaded. Stats
        /// and filter are refreshed even if the id is not in _allEntries. A failure with an empty
        /// error text shows nothing.
        /// </summary>
        [RelayCommand]
        public async Task CancelDelayedEntryAsync(string entryId)
        {
            var (success, error) = await _pipeClient.CancelDelayedEntryAsync(entryId);
            if (success)
            {
                var entry = _allEntries.FirstOrDefault(e => e.Id == entryId);
                if (entry is not null)
                {
                    entry.Status = EntryStatus.Enabled;
                }
                RefreshStats();
                ApplyFilter();
            }
            else if (!string.IsNullOrEmpty(error))
            {
                NotificationRequested?.Invoke(LocalizationService.Instance["NotifDelayedStartup"], error, entryId);
            }
        }

        [RelayCommand]
        public async Task LaunchDelayedEntryAsync(string entryId)
        {
            // The success value is not consulted; a notification is raised after every call,
            // carrying whatever error text came back.
            var (success, error) = await _pipeClient.LaunchDelayedEntryAsync(entryId);
            NotificationRequested?.Invoke(LocalizationService.Instance["NotifTestLaunch"], error, entryId);
        }

        [RelayCommand]
        private async Task ExportReportAsync()
        {
            // Any exception from the dialog, data fetch, report generation or file write ends up
            // in the outer catch and is reported as an export error notification.
            try
            {
                var saveDialog = new SaveFileDialog
                {
                    Title = LocalizationService.Instance.ExportReportDialogTitle,
                    Filter = LocalizationService.Instance.ExportReportFilter,
                    FilterIndex = 1,
                    FileName = $"StartupMonitor_Audit_{DateTime.Now:yyyyMMdd_HHmmss}.html",
                    DefaultExt = ".html"
                };

                // ShowDialog returns bool?; both false and null mean the user cancelled, so
                // nothing is written.
                if (saveDialog.ShowDialog() != true)
                {
                    return;
                }

                // The cached TaskManager snapshot is preferred, and the service is queried only
                // when there is none. If both are null, the report gets an empty process list and
                // a null snapshot.
                var perf = TaskManager.PerformanceSnapshot ?? await _pipeClient.GetProcessesAsync();
                var processes = perf?.Processes ?? new List<ProcessInfo>();
                var auditVersion = Assembly.GetExecutingAssembly().GetName().Version?.ToString(3) ?? "1.0.15";
                var report = AuditReport.Create(
                    _allEntries,
                    processes,
                    perf,
                    auditVersion,
                    IsConnected,
                    StrictMode,
                    SilentMode);
                // The output format follows the extension of the path the user picked, not the
                // selected filter index.
                var extension = Path.GetExtension(saveDialog.FileName);
                var reportBytes = AuditReportGenerator.ExportBytes(report, extension);

                // The success notification is raised only after the bytes are fully written.
                await File.WriteAllBytesAsync(saveDialog.FileName, reportBytes);
                var successMsg = string.Format(LocalizationService.Instance.ExportReportSuccess, saveDialog.FileName);
                NotificationRequested?.Invoke("Startup Monitor", successMsg, "");

                // HTML reports are opened with the shell's default handler, and other formats are
                // shown selected in Explorer. Both launches swallow their own errors, so a failed
                // launch never turns a completed export into an error notification.
                if (string.Equals(extension, ".html", StringComparison.OrdinalIgnoreCase)
                    || string.Equals(extension, ".htm", StringComparison.OrdinalIgnoreCase))
                {
                    try
                    {
                        Process.Start(new ProcessStartInfo(saveDialog.FileName) { UseShellExecute = true });
                    }
                    catch
                    {
                        // Best-effort
                    }
                }
                else
                {
                    try
                    {
                        Process.Start("explorer.exe", $"/select,\"{saveDialog.FileName}\"");
                    }
                    catch
                    {
                        // Best-effort
                    }
                }
            }
            catch (Exception ex)
            {
                var errMsg = string.Format(LocalizationService.Instance.ExportReportError, ex.Message);
                NotificationRequested?.Invoke("Startup Monitor", errMsg, "");
            }
        }

        [RelayCommand]
        private void OpenFileLocation(string entryId)
        {
            // Unknown ids and entries without a file path are ignored silently.
            var entry = _allEntries.FirstOrDefault(e => e.Id == entryId);
            if (entry is null || string.IsNullOrEmpty(entry.FilePath))
            {
                return;
            }

            // GetDirectoryName returns null for a root path, and Directory.Exists(null) is false,
            // so Explorer is launched only when the containing folder is actually present.
            var dir = Path.GetDirectoryName(entry.FilePath);
            if (Directory.Exists(dir))
            {
                Process.Start("explorer.exe", $"/select,\"{entry.FilePath}\"");
            }
        }

        [RelayCommand]
        private void CopyFilePath(string entryId)
        {
            var entry = _allEntries.FirstOrDefault(e => e.Id == entryId);
            if (entry is null || string.IsNullOrEmpty(entry.FilePath))
            {
                return;
            }

            System.Windows.Clipboard.SetText(entry.FilePath);
        }

        [RelayCommand]
        private async Task BlockEntryByIdAsync(string entryId)
        {
            // Unknown ids are ignored; otherwise this delegates to BlockEntryAsync with the cached
            // entry instance, so status changes land on the object in _allEntries.
            var entry = _allEntries.FirstOrDefault(e => e.Id == entryId);
            if (entry is not null)
            {
                await BlockEntryAsync(entry);
            }
        }

        [RelayCommand]
        private async Task BlockEntryAsync(StartupEntry entry)
        {
            // Protected entries need confirmation, and only an explicit false from the handler
            // cancels. With no subscriber, ?.Invoke yields null, which is not false, so the block
            // goes ahead.
            if (SystemProtectionHelper.IsProtectedSystemEntry(entry) &&
                SystemDangerConfirmationRequested?.Invoke(entry, "Block") == false)
            {
                return;
            }

            // The pattern test binds tighter than &&. Registry run entries (HKLM or HKCU) with a
            // non-blank LocationDetail are blocked by LocationDetail; every other entry is blocked
            // by FilePath.
            var blockTarget = entry.Location is EntryLocation.HKLM or EntryLocation.HKCU
                && !string.IsNullOrWhiteSpace(entry.LocationDetail)
                    ? entry.LocationDetail
                    : entry.FilePath;

            // This check has no confirmation path: a protected target name is always refused, even
            // after the user confirmed the entry-level warning above.
            if (SystemProtectionHelper.IsProtectedProcessName(blockTarget))
            {
                NotificationRequested?.Invoke(LocalizationService.Instance.SystemDangerTitle, LocalizationService.Instance.ErrCannotBlockSystemProcess, entry.Id);
                return;
            }

            // The rule comment is a fixed prefix followed by the entry name.
            var rule = new BlacklistRule
            {
                Value = blockTarget,
                MatchType = BlacklistMatchType.Path,
                Action = BlacklistAction.Block,
                Comment = "Заблокировано: " + entry.Name
            };
            // The service is updated before the local list. No duplicate check is made here, so
            // blocking the same target twice adds two local rows.
            await _pipeClient.AddToBlacklistAsync(rule);
            Blacklist.Add(rule);
            // FromBlacklist is set so the entry is marked as blocked by a rule; UnblockEntryAsync
            // clears it again.
            entry.Status = EntryStatus.Blocked;
            entry.FromBlacklist = true;
            RefreshStats();
            ApplyFilter();
        }

        [RelayCommand]
        private async Task RemoveFromSystemAsync(string entryId)
        {
            var entry = _allEntries.FirstOrDefault(e => e.Id == entryId);
            if (entry is null)
            {
                return;
            }

            // Same confirmation rule as BlockEntryAsync: a missing handler lets removal proceed.
            if (SystemProtectionHelper.IsProtectedSystemEntry(entry) &&
                SystemDangerConfirmationRequested?.Invoke(entry, "Remove") == false)
            {
                return;
            }

            // The auto-block target is chosen exactly as in BlockEntryAsync. A protected target
            // simply skips the block, and removal still continues.
            if (AutoBlockOnRemove)
            {
                var blockTarget = entry.Location is EntryLocation.HKLM or EntryLocation.HKCU
                    && !string.IsNullOrWhiteSpace(entry.LocationDetail)
                        ? entry.LocationDetail
                        : entry.FilePath;

                // Never auto-block if it's a protected system process
                if (!SystemProtectionHelper.IsProtectedProcessName(blockTarget))
                {
                    var rule = new BlacklistRule
                    {
                        Value = blockTarget,
                        MatchType = BlacklistMatchType.Path,
                        Action = BlacklistAction.Block,
                        Comment = $"auto-blocked on remove ({DateTime.Now:g})"
                    };
                    await _pipeClient.AddToBlacklistAsync(rule);
                    // The service is always asked to add the rule. The local list gets it only
                    // when no rule has the same Value (case-sensitive comparison), which avoids a
                    // duplicate row when the target was blocked before.
                    if (!Blacklist.Any(r => r.Value == rule.Value))
                    {
                        Blacklist.Add(rule);
                    }
                }
            }

            // Local state changes only when the service reports success. The removed list is then
            // reloaded so the entry appears there.
            if (await _pipeClient.RemoveFromSystemAsync(entryId))
            {
                if (entry is not null)
                {
                    _allEntries.Remove(entry);
                    RefreshStats();
                    ApplyFilter();
                }
                await LoadRemovedEntriesAsync();
            }
        }

        public async Task LoadRemovedEntriesAsync()
        {
            var list = await _pipeClient.GetRemovedEntriesAsync();
            // The whole collection is replaced rather than edited item by item, so bindings see a
            // single property change.
            RemovedEntries = new ObservableCollection<RemovedEntry>(list);
        }

        public async Task LoadHistoryAsync()
        {
            // Sorted newest first before binding.
            var list = (await _pipeClient.GetHistoryAsync()).OrderByDescending(h => h.Timestamp).ToList();
            HistoryEntries = new ObservableCollection<HistoryEntry>(list);
        }

        public async Task LoadLogsAsync()
        {
            var appDir = AppContext.BaseDirectory;
            // Reading the logs runs on a thread-pool thread so the UI thread stays responsive. The
            // full list is kept in _allLogEntries for searching, and the search text is cleared so
            // the displayed list starts unfiltered.
            var allLogs = await Task.Run(() => LogReaderService.ReadAllLogs(appDir));
            _allLogEntries = allLogs;
            LogSearchText = string.Empty;
            LogEntries = new ObservableCollection<LogEntry>(_allLogEntries);
        }

        public async Task<StartupEntry?> ReRateEntryAsync(string entryId)
        {
            // The cached copy is looked up in Entries, not _allEntries, so an entry hidden by the
            // current filter is not updated here. The service's entry, or null, is returned either
            // way.
            var entry = await _pipeClient.ReRateEntryAsync(entryId);
            if (entry is not null)
            {
                var cached = Entries.FirstOrDefault(e => e.Id == entryId);
                if (cached is not null)
                {
                    cached.AiRating = entry.AiRating;
                    cached.AiCategory = entry.AiCategory;
                    cached.AiRisk = entry.AiRisk;
                    cached.AiRecommendation = entry.AiRecommendation;
                }
            }

            return entry;
        }

        public async Task<StartupEntry?> SetUserRatingAsync(string entryId, int stars, bool resetToAi = false)
        {
            // Same pattern as ReRateEntryAsync, but IsUserRating is copied as well. resetToAi is
            // passed through to the service unchanged.
            var entry = await _pipeClient.SetUserRatingAsync(entryId, stars, resetToAi);
            if (entry is not null)
            {
                var cached = Entries.FirstOrDefault(e => e.Id == entryId);
                if (cached is not null)
                {
                    cached.IsUserRating = entry.IsUserRating;
                    cached.AiRating = entry.AiRating;
                    cached.AiCategory = entry.AiCategory;
                    cached.AiRisk = entry.AiRisk;
                    cached.AiRecommendation = entry.AiRecommendation;
                }
            }

            return entry;
        }

        public async Task<List<NetworkConnectionHistoryItem>> GetConnectionHistoryAsync(CancellationToken ct = default)
        {
            return await _pipeClient.GetConnectionHistoryAsync(ct);
        }

        public async Task<bool> ClearConnectionHistoryAsync(CancellationToken ct = default)
        {
            return await _pipeClient.ClearConnectionHistoryAsync(ct);
        }

        public void StartLogWatch()
        {
            // Any existing timer is disposed first, so repeated calls never stack timers. The
            // first reload fires after 3 seconds, then every 3 seconds on a thread-pool thread.
            _logWatchTimer?.Dispose();
            _logWatchTimer = new System.Threading.Timer(async _ => await ReloadLogsAsync(),
                null, TimeSpan.FromSeconds(3), TimeSpan.FromSeconds(3));
        }

        public void StopLogWatch()
        {
            // The field is nulled so that a later StartLogWatch or StopLogWatch does not dispose
            // the same timer twice.
            _logWatchTimer?.Dispose();
            _logWatchTimer = null;
        }

        [RelayCommand]
        private async Task RestoreEntryAsync(string removedId)
        {
            // Only the removed list is reloaded here; the main entry list is not refreshed by this
            // command.
            if (await _pipeClient.RestoreEntryAsync(removedId))
            {
                await LoadRemovedEntriesAsync();
            }
        }

        [RelayCommand]
        private async Task CleanStaleConfigAsync()
        {
            await _pipeClient.CleanStaleAsync();
            // The stale-config cleanup runs first so that LoadDataIfChanged sees its result.
            await LoadDataIfChanged();
        }

        [RelayCommand]
        private async Task UnblockEntryAsync(StartupEntry entry)
        {
            // Only a Path rule whose value equals the entry's file path or LocationDetail (the
            // block target BlockEntryAsync picks), ignoring case, is removed; the entry is enabled
            // whether or not such a rule is found.
            var matchingRule = Blacklist.FirstOrDefault(r =>
                (r.Value.Equals(entry.FilePath, StringComparison.OrdinalIgnoreCase)
                    || r.Value.Equals(entry.LocationDetail, StringComparison.OrdinalIgnoreCase)) &&
                r.MatchType == BlacklistMatchType.Path);

            if (matchingRule is not null)
            {
                await _pipeClient.RemoveFromBlacklistAsync(matchingRule.Id);
                Blacklist.Remove(matchingRule);
            }

            // The entry is re-enabled on the service and marked Enabled locally even when no
            // matching rule was found.
            await _pipeClient.EnableEntryAsync(entry.Id);
            entry.Status = EntryStatus.Enabled;
            entry.FromBlacklist = false;
            RefreshStats();
            ApplyFilter();
        }

        [RelayCommand]
        private async Task UnblockEntryByIdAsync(string entryId)
        {
            // Unknown ids are ignored.
            var entry = _allEntries.FirstOrDefault(e => e.Id == entryId);
            if (entry is not null)
            {
                await UnblockEntryAsync(entry);
            }
        }

        [RelayCommand]
        private async Task AddToBlacklistAsync(BlacklistRule rule)
        {
            // The rule is added as given, without the protected-name check that AddRuleAsync
            // applies.
            await _pipeClient.AddToBlacklistAsync(rule);
            Blacklist.Add(rule);
        }

        [RelayCommand]
        private async Task RemoveFromBlacklistAsync(string ruleId)
        {
            // The service is called first. An id not present locally leaves Blacklist unchanged.
            await _pipeClient.RemoveFromBlacklistAsync(ruleId);
            var toRemove = Blacklist.FirstOrDefault(r => r.Id == ruleId);
            if (toRemove is not null)
            {
                Blacklist.Remove(toRemove);
            }
        }

        [RelayCommand]
        private async Task AddRuleAsync()
        {
            // Blank input is ignored without a notification.
            if (string.IsNullOrWhiteSpace(NewRuleValue))
            {
                return;
            }

            // NewRuleMatchType holds the displayed label, so it is compared with the current
            // localized labels. Any text that matches none of them falls back to Path.
            var matchType = NewRuleMatchType switch
            {
                var v when v == LocalizationService.Instance.MatchTypePath => BlacklistMatchType.Path,
                var v when v == LocalizationService.Instance.MatchTypePathWildcard => BlacklistMatchType.PathWildcard,
                var v when v == LocalizationService.Instance.MatchTypePublisher => BlacklistMatchType.Publisher,
                var v when v == LocalizationService.Instance.MatchTypeSHA256 => BlacklistMatchType.SHA256,
                _ => BlacklistMatchType.Path
            };

            // Only the NotifyOnly label gives NotifyOnly; every other value, including empty,
            // gives Block.
            var action = NewRuleAction == LocalizationService.Instance.ActionNotifyOnly ? BlacklistAction.NotifyOnly : BlacklistAction.Block;

            var rule = new BlacklistRule
            {
                Value = NewRuleValue.Trim(),
                MatchType = matchType,
                Action = action
            };

            // Only Path and PathWildcard values are checked against protected process names;
            // Publisher and SHA256 rules skip this check. On refusal the input text is kept.
            if ((matchType == BlacklistMatchType.Path || matchType == BlacklistMatchType.PathWildcard)
                && SystemProtectionHelper.IsProtectedProcessName(rule.Value))
            {
                NotificationRequested?.Invoke(LocalizationService.Instance.SystemDangerTitle, LocalizationService.Instance.ErrCannotBlockSystemProcess, "");
                return;
            }

            await _pipeClient.AddToBlacklistAsync(rule);
            Blacklist.Add(rule);
            // The input is cleared only after the rule has been sent and added.
            NewRuleValue = string.Empty;
        }

        // --- Network Firewall Alerts Polling ---

        public void StartNetworkAlertPoller()
        {
            _networkAlertPollerTimer?.Dispose();
            // The first poll runs after 2 seconds, then every 2 seconds. The returned task is
            // discarded, so SafePollNetworkAlertsAsync must catch everything itself.
            _networkAlertPollerTimer = new System.Threading.Timer(
                _ => _ = SafePollNetworkAlertsAsync(),
                null,
                TimeSpan.FromSeconds(2),
                TimeSpan.FromSeconds(2));
        }

        private async Task SafePollNetworkAlertsAsync()
        {
            try
            {
                await PollNetworkAlertsAsync();
            }
            catch (Exception ex)
            {
                App.Log($"MainViewModel.SafePollNetworkAlerts: {ex.Message}");
            }
        }

        public void StopNetworkAlertPoller()
        {
            // Both flags are reset so that a later start is not blocked by a flag left at 1 by an
            // in-flight poll or an open window.
            _networkAlertPollerTimer?.Dispose();
            _networkAlertPollerTimer = null;
            Interlocked.Exchange(ref _isPollingNetworkAlerts, 0);
            Interlocked.Exchange(ref _isAlertWindowOpen, 0);
        }

        private async Task PollNetworkAlertsAsync()
        {
            // CompareExchange sets the flag to 1 only if it was 0, so overlapping timer ticks
            // return immediately. The finally block resets it.
            if (Interlocked.CompareExchange(ref _isPollingNetworkAlerts, 1, 0) != 0)
            {
                return;
            }

            var windowOpened = false;
            try
            {
                if (!IsConnected)
                {
                    return;
                }

                // CompareExchange with 0 and 0 is an atomic read. While a window is open, no
                // alerts are fetched.
                if (Interlocked.CompareExchange(ref _isAlertWindowOpen, 0, 0) == 1)
                {
                    return;
                }

                List<NetworkConnectionAlertDto>? alerts = null;
                try
                {
                    // A failed fetch just ends this poll; the finally block still clears the
                    // polling flag.
                    alerts = await _pipeClient.GetPendingNetworkAlertsAsync();
                }
                catch
                {
                    // Can safely ignore transient failures.
                    return;
                }

                if (alerts == null || alerts.Count == 0)
                {
                    return;
                }

                // The window flag is read again because a window may have been opened or closed
                // while the fetch was awaited.
                if (Interlocked.CompareExchange(ref _isAlertWindowOpen, 0, 0) == 1)
                {
                    return;
                }

                // The window slot is claimed atomically. windowOpened records that this poll owns
                // the slot, so the catch can release it.
                if (Interlocked.CompareExchange(ref _isAlertWindowOpen, 1, 0) != 0)
                {
                    return;
                }

                windowOpened = true;
                // Only the first alert is shown per poll.
                var firstAlert = alerts[0];
                // The window is created on the UI thread through the dispatcher because this code
                // runs on a thread-pool timer. Its Closed handler clears the flag so a later poll
                // can show another alert.
                await Application.Current.Dispatcher.InvokeAsync(() =>
                {
                    var window = new StartupMonitor.UI.Views.Dialogs.NetworkConnectionAlertWindow(firstAlert, _pipeClient);
                    window.Closed += (_, _) => Interlocked.Exchange(ref _isAlertWindowOpen, 0);
                    window.Show();
                });
            }
            catch (Exception ex)
            {
                // If something fails after the slot was claimed, it is released here; otherwise no
                // alert window could ever open again.
                if (windowOpened)
                {
                    Interlocked.Exchange(ref _isAlertWindowOpen, 0);
                }
                App.Log($"MainViewModel.PollNetworkAlerts: {ex.Message}");
            }
            finally
            {
                Interlocked.Exchange(ref _isPollingNetworkAlerts, 0);
            }
        }
    }
}
