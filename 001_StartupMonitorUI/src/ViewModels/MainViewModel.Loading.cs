/*
 * Fetches the main window's data through the pipe client. Entries come either as a delta from
 * revision 0 or as a full list, and blacklist rules are fetched alongside them. The entries are
 * then sorted, counted into stats and filtered, and background rating and hash loads start under a
 * fresh cancellation token. A boot-time report is also fetched and turned into a localized faster
 * or slower text and a color. Both methods swallow every exception.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using StartupMonitor.Shared.Diagnostics;
using StartupMonitor.Shared.Models;
using StartupMonitor.Shared.Models.BootTime;
using StartupMonitor.UI.Services;

namespace StartupMonitor.UI.ViewModels;

public partial class MainViewModel : ObservableObject, IDisposable
{
    public record SelectOption(string Display, string Code);

    [RelayCommand]
    public async Task LoadDataAsync()
    {
        using var scope = ExecutionProfiler.Measure("UI.Main.LoadDataAsync");
        try
        {
            // If the service answers with a delta, those entries serve as the whole set and the
            // revision is stored; otherwise the full list is fetched and _entriesRevision keeps
            // its old value.
            var (isDelta, revision, deltaEntries) = await _pipeClient.GetEntriesDeltaAsync(0L);
            var entries = isDelta && deltaEntries != null
                ? deltaEntries
                : await _pipeClient.GetAllEntriesAsync();
            var rules = await _pipeClient.GetBlacklistAsync();
            if (isDelta)
                _entriesRevision = revision;

            // An empty result never replaces the loaded entries, and the blacklist is filled only
            // if it is still empty.
            if (entries.Count == 0)
            {
                App.Log("LoadDataAsync: сервис вернул 0 записей — оставляю текущие");
                if (Blacklist.Count == 0 && rules.Count > 0)
                    Blacklist = new ObservableCollection<BlacklistRule>(rules);
                return;
            }

            // The list reference is swapped under _entriesLock so that code taking the same lock
            // sees either the old list or the new one.
            lock (_entriesLock)
            {
                _allEntries = entries;
            }

            _previousEntryIds = entries.Select(e => e.Id).ToHashSet();
            ApplySort();
            RefreshStats();
            ApplyFilter();
            Blacklist = new ObservableCollection<BlacklistRule>(rules);
            IsDataLoaded = true;

            if (IsAllBackgroundSuspended)
                return;

            // Cancelling and disposing the previous source signals the earlier rating and hash
            // loads to stop. The new loads are started without being awaited.
            _backgroundCts?.Cancel();
            _backgroundCts?.Dispose();
            _backgroundCts = new CancellationTokenSource();
            var token = _backgroundCts.Token;
            LoadRatingsAsync(entries, token);
            LoadHashDataAsync(entries, token);
        }
        catch
        {
        }
    }

    public async Task LoadBootTimeAsync()
    {
        using var scope = ExecutionProfiler.Measure("UI.Main.LoadBootTime");
        // A call made while a load is running returns at once. The flag is cleared in finally,
        // even after a failure.
        if (IsBootTimeLoading)
            return;

        IsBootTimeLoading = true;
        try
        {
            var report = await _pipeClient.GetBootTimeReportAsync();
            BootTimeReport = report;
            if (report != null && report.DeltaPreviousBootMs.HasValue)
            {
                long delta = report.DeltaPreviousBootMs.Value;
                string duration = BootSessionInfo.FormatDuration(Math.Abs(delta));
                // A change counts only beyond 1000 ms either way. For example, -2500 gives the
                // faster text with a 2500 ms duration, while 800 gives empty text and grey.
                if (delta < -1000L)
                {
                    BootTimeDeltaText = LocalizationService.Instance.GetBootTimeFaster(duration);
                    BootTimeDeltaColor = "#22AA44";
                }
                else if (delta > 1000L)
                {
                    BootTimeDeltaText = LocalizationService.Instance.GetBootTimeSlower(duration);
                    BootTimeDeltaColor = "#FF5555";
                }
                else
                {
                    BootTimeDeltaText = string.Empty;
                    BootTimeDeltaColor = "#888888";
                }
            }
            else
            {
                BootTimeDeltaText = string.Empty;
                BootTimeDeltaColor = "#888888";
            }
        }
        catch (Exception)
        {
        }
        finally
        {
            IsBootTimeLoading = false;
        }
    }
}
