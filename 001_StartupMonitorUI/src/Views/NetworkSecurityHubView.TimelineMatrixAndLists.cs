/*
 * Drives the timeline chart, the application access matrix, the per-connection actions and the
 * status bar of the network security hub. Picking a timeline slice stores `_selectedTimeSlice` and
 * reruns `ApplyConnFilter`. `UpdateTimelineDataAsync` fetches traffic history through
 * `_pipeClient` and merges it with `_hubHistoryAll` in `BuildTimelinePoints`. The matrix is loaded
 * into `_allMatrixItems` and narrowed by `ApplyMatrixFilter`. Policy changes go through
 * `ApplyMatrixPolicyAsync`, and the `_isLoadingMatrix` and `_isApplyingMatrixPolicy` flags keep
 * loads and applies from overlapping. Row actions resolve executables through a PID-keyed cache,
 * send state requests, then reload the matrix and the live connections, reporting progress through
 * `SetStatus`.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using Wpf.Ui.Controls;
using StartupMonitor.Shared.Models.Firewall;
using StartupMonitor.UI.Models;
using StartupMonitor.UI.Services;
using StartupMonitor.UI.Controls;

namespace StartupMonitor.UI.Views;

public partial class NetworkSecurityHubView : UserControl
{
    // Интерактивный временной срез таймлайна сетевой активности
    private void OnTimelineTimeSliceSelected(DateTime sliceTime)
    {
        try
        {
            // `ApplyConnFilter` reads this field, so the slice must be stored before the filter
            // reruns at the end of the method.
            _selectedTimeSlice = sliceTime;
            if (TxtTimelineActiveSlice != null)
            {
                // `ToLocalTime` treats a Utc or Unspecified value as UTC and returns a Local value
                // unchanged, so the caption shows local time. The format string is looked up in
                // the current UI language.
                TxtTimelineActiveSlice.Text = string.Format(
                    System.Globalization.CultureInfo.CurrentUICulture,
                    LocalizationService.Instance["TimelineSliceFormat"],
                    sliceTime.ToLocalTime());
            }
            if (BtnResetTimelineFilter != null)
            {
                // The reset button stays visible only while a slice is active, and the reset
                // handler collapses it again.
                BtnResetTimelineFilter.Visibility = Visibility.Visible;
            }
            ApplyConnFilter();
        }
        catch (Exception ex)
        {
            SetStatus("Ошибка выбора временного среза: " + ex.Message);
        }
    }

    private void OnResetTimelineFilterClick(object sender, RoutedEventArgs e)
    {
        try
        {
            // Mirrors the selection handler step for step: it clears the slice, blanks the
            // caption, hides the button and reruns the connection filter without a time
            // restriction.
            _selectedTimeSlice = null;
            if (TxtTimelineActiveSlice != null)
            {
                TxtTimelineActiveSlice.Text = string.Empty;
            }
            if (BtnResetTimelineFilter != null)
            {
                BtnResetTimelineFilter.Visibility = Visibility.Collapsed;
            }
            ApplyConnFilter();
        }
        catch (Exception ex)
        {
            SetStatus("Ошибка сброса среза таймлайна: " + ex.Message);
        }
    }

    private async Task UpdateTimelineDataAsync(bool force = false)
    {
        // Skips the refresh when the view is inactive or hidden, when another refresh is still
        // awaiting the pipe, or before the chart control exists.
        if (!_isActive || !IsVisible || _isRefreshingTimeline || TimelineChart == null)
        {
            return;
        }

        var now = DateTime.UtcNow;
        // Without `force`, refreshes are throttled to one per 5 seconds. If the last success was
        // at 12:00:00, a call at 12:00:03 returns and a call at 12:00:05 proceeds.
        // `_lastTimelineRefreshUtc` is only written on success, so a failed fetch does not delay
        // the next attempt.
        if (!force && (now - _lastTimelineRefreshUtc) < TimeSpan.FromSeconds(5))
        {
            return;
        }

        // The flag is set before the first await so that overlapping callers return at the guard
        // above. The `finally` block clears it on every path, including the early return.
        _isRefreshingTimeline = true;
        // The window is captured so that a change made by the user during the await can be
        // detected afterwards.
        var requestedWindow = _currentTimeWindow;
        var fromUtc = now - requestedWindow;

        try
        {
            var telemetry = await _pipeClient.GetNetworkTrafficHistoryAsync(fromUtc, now, 60);
            // The result is dropped when the view was hidden or deactivated, or when the time
            // window changed while the request was in flight. The timestamp is not updated in that
            // case, so the next call is not throttled.
            if (!_isActive || !IsVisible || _currentTimeWindow != requestedWindow)
            {
                return;
            }

            TimelineChart.SetDataPoints(BuildTimelinePoints(telemetry, _hubHistoryAll, fromUtc, now));
            _lastTimelineRefreshUtc = now;
        }
        catch (Exception ex)
        {
            App.Log("NetworkSecurityHubView.UpdateTimeline: " + ex.Message);
            // On failure the chart gets null instead of keeping points from an earlier window.
            TimelineChart.SetDataPoints(null);
        }
        finally
        {
            _isRefreshingTimeline = false;
        }
    }

    /// <summary>
    /// Produces one chart point per telemetry sample. It adds counts of blocked and allowed
    /// connection verdicts from the history, bucketed into equal-width intervals across the
    /// half-open range from `fromUtc` to `toUtc`. The method is static and touches no UI state.
    /// </summary>
    internal static List<NetworkTimelineChartControl.ChartDataPoint> BuildTimelinePoints(
        IReadOnlyList<NetworkTrafficHistoryPoint> telemetry,
        IReadOnlyList<NetworkConnectionHistoryItem> history,
        DateTime fromUtc,
        DateTime toUtc)
    {
        ArgumentNullException.ThrowIfNull(telemetry);
        ArgumentNullException.ThrowIfNull(history);

        if (toUtc <= fromUtc)
        {
            // An empty or reversed range is rejected, which also keeps `intervalSeconds` positive
            // for the division below.
            throw new ArgumentOutOfRangeException(nameof(toUtc));
        }

        var points = new List<NetworkTimelineChartControl.ChartDataPoint>(telemetry.Count);
        var blockedCounts = new int[telemetry.Count];
        var secureCounts = new int[telemetry.Count];
        // Splits the range evenly by the number of samples: a 3600 s window with 60 samples gives
        // 60 s buckets. `Math.Max` avoids a division by zero when telemetry is empty. In that case
        // the bucket arrays have length 0, every history item fails the index check, and an empty
        // list is returned.
        var intervalSeconds = (toUtc - fromUtc).TotalSeconds / Math.Max(1, telemetry.Count);

        foreach (var item in history)
        {
            // Null entries and items outside the range are skipped. `toUtc` itself is excluded, so
            // no item maps one bucket past the end.
            if (item is null || item.Timestamp < fromUtc || item.Timestamp >= toUtc)
            {
                continue;
            }

            // The index is positional: it assumes `telemetry[i]` covers the i-th equal slice, and
            // telemetry timestamps are not consulted. With 60 s buckets, an item 125 s after
            // `fromUtc` truncates to index 2. The bounds check covers floating-point rounding at
            // the edges.
            var index = (int)((item.Timestamp - fromUtc).TotalSeconds / intervalSeconds);
            if (index < 0 || index >= telemetry.Count)
            {
                continue;
            }

            // Blocked, Threatened and Quarantined are all counted as blocked. The `continue` keeps
            // such an item from also reaching the allowed check.
            if (item.Verdict is NetworkConnectionVerdict.Blocked
                or NetworkConnectionVerdict.Threatened
                or NetworkConnectionVerdict.Quarantined)
            {
                blockedCounts[index] += 1;
                continue;
            }

            // Only Allowed counts as secure. Every other verdict is counted in neither series.
            if (item.Verdict == NetworkConnectionVerdict.Allowed)
            {
                secureCounts[index] += 1;
            }
        }

        for (var index = 0; index < telemetry.Count; index++)
        {
            var point = telemetry[index];
            // Inbound and outbound rates and the `HasMeasurement` flag pass through unchanged;
            // only the two counts come from the history.
            points.Add(new NetworkTimelineChartControl.ChartDataPoint(
                point.Timestamp,
                point.InboundBps,
                point.OutboundBps,
                blockedCounts[index],
                secureCounts[index],
                point.HasMeasurement));
        }

        return points;
    }

    public async Task LoadAccessMatrixAsync()
    {
        // A call made while a load or a policy apply is running returns at once. No reload is
        // queued, so the caller must call again afterwards.
        if (_isLoadingMatrix || _isApplyingMatrixPolicy)
        {
            return;
        }

        _isLoadingMatrix = true;
        try
        {
            var items = await _pipeClient.GetAppAccessMatrixAsync();
            // A null response is treated as an empty matrix. Each DTO is wrapped in a fresh view
            // model, and the whole list is replaced rather than merged.
            _allMatrixItems = (items ?? new List<AppAccessMatrixItemDto>()).Select(dto => new AppAccessMatrixItemViewModel(dto)).ToList();
            ApplyMatrixFilter();
        }
        catch (Exception ex)
        {
            SetStatus("Ошибка загрузки матрицы доступа: " + ex.Message);
        }
        finally
        {
            _isLoadingMatrix = false;
        }
    }

    private void ApplyMatrixFilter()
    {
        try
        {
            // Rebuilds the grid from the full list on every call. The search text is applied
            // first, then the chip.
            if (GridAccessMatrix == null) return;

            IEnumerable<AppAccessMatrixItemViewModel> filtered = _allMatrixItems;

            if (!string.IsNullOrWhiteSpace(_matrixSearchText))
            {
                // The search is a case-insensitive substring match against either the process name
                // or the full path.
                filtered = filtered.Where(i =>
                    i.ProcessName.Contains(_matrixSearchText, StringComparison.OrdinalIgnoreCase) ||
                    i.FullPath.Contains(_matrixSearchText, StringComparison.OrdinalIgnoreCase));
            }

            // Chip tags come from the clicked element's `Tag`. Any tag not listed here leaves the
            // list unfiltered. "Session" keeps every item whose scope is anything other than
            // Persistent.
            filtered = _matrixFilterChip switch
            {
                "Allow"   => filtered.Where(i => i.State == AccessControlState.Allowed),
                "Prompt"  => filtered.Where(i => i.State == AccessControlState.PromptByDefault),
                "Block"   => filtered.Where(i => i.State == AccessControlState.Blocked),
                "System"  => filtered.Where(i => i.IsCriticalSystem || i.IsProtectedSubsystem),
                "Session" => filtered.Where(i => i.Scope != AccessRuleScope.Persistent),
                _         => filtered
            };

            // The filter is materialized once, so the grid gets a fixed list and the empty-state
            // check reads a computed count.
            var result = filtered.ToList();
            GridAccessMatrix.ItemsSource = result;

            if (TxtMatrixEmpty != null)
            {
                // The empty-state text appears whenever search and chip together leave no rows,
                // including when the matrix itself is empty.
                TxtMatrixEmpty.Visibility = result.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
            }
        }
        catch (Exception ex)
        {
            SetStatus("Ошибка фильтрации матрицы доступа: " + ex.Message);
        }
    }

    private void OnAclFilterChipClick(object sender, RoutedEventArgs e)
    {
        try
        {
            // Only a string `Tag` changes the chip; clicks from elements without one are ignored.
            if (sender is FrameworkElement el && el.Tag is string tag)
            {
                _matrixFilterChip = tag;
                ApplyMatrixFilter();
            }
        }
        catch { }
    }

    private void OnMatrixSearchChanged(object sender, TextChangedEventArgs e)
    {
        // Every keystroke refilters the already loaded items. No pipe request is made.
        _matrixSearchText = TxtSearchMatrix?.Text ?? string.Empty;
        ApplyMatrixFilter();
    }

    private async void OnRefreshMatrixClick(object sender, RoutedEventArgs e)
    {
        await LoadAccessMatrixAsync();
    }

    private async void OnAddMatrixAppClick(object sender, RoutedEventArgs e)
    {
        try
        {
            var dialog = new Microsoft.Win32.OpenFileDialog
            {
                Title = "Выберите исполняемый файл для добавления в матрицу контроля доступа",
                Filter = "Исполняемые файлы (*.exe)|*.exe|Все файлы (*.*)|*.*",
                CheckFileExists = true
            };
            if (dialog.ShowDialog() == true && !string.IsNullOrWhiteSpace(dialog.FileName))
            {
                // The process name sent is the file name with its extension. A newly added program
                // always starts as Allowed with persistent scope.
                string fullPath = dialog.FileName.Trim();
                string fileName = System.IO.Path.GetFileName(fullPath);
                SetStatus("Добавление " + fileName + " в матрицу доступа...");
                var request = new SetAppAccessStateRequest
                {
                    ApplicationPath = fullPath,
                    ProcessName = fileName,
                    TargetState = AccessControlState.Allowed,
                    Scope = AccessRuleScope.Persistent
                };
                var result = await _pipeClient.SetAppAccessControlStateAsync(request);
                // The matrix is reloaded only on success so the new row appears. A null result
                // falls back to a generic message.
                if (result != null && result.Success)
                {
                    SetStatus($"Программа {fileName} успешно добавлена в матрицу доступа.");
                    await LoadAccessMatrixAsync();
                }
                else
                {
                    SetStatus(result?.Message ?? "Не удалось применить статус программы.");
                }
            }
        }
        catch (Exception ex)
        {
            SetStatus("Ошибка добавления программы в матрицу: " + ex.Message);
        }
    }

    private async void OnMatrixPolicySelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // Returns when the picked value already equals the item's state. The programmatic resets
        // below land on `item.State`, so the event they raise ends here.
        if (sender is not ComboBox picker
            || picker.DataContext is not AppAccessMatrixItemViewModel item
            || picker.SelectedValue is not AccessControlState targetState
            || targetState == item.State)
        {
            return;
        }

        // Во время загрузки сетки ViewModel обновляется программно,
        // но пользовательский ComboBox теоретически может получить фокус
        // через доступность. Не запускаем рекурсивную политику.
        if (_isLoadingMatrix || _isApplyingMatrixPolicy)
        {
            // `SetCurrentValue` puts the picker back to the item's state without replacing any
            // binding on `SelectedValue`.
            picker.SetCurrentValue(System.Windows.Controls.Primitives.Selector.SelectedValueProperty, item.State);
            return;
        }

        // From here until `finally`, the flag makes `LoadAccessMatrixAsync` and other pickers back
        // off, and the picker is disabled against further input.
        _isApplyingMatrixPolicy = true;
        picker.IsEnabled = false;
        var loc = LocalizationService.Instance;
        var refreshAfterSuccess = false;
        try
        {
            SetStatus(string.Format(loc["NetUxPolicyApplying"], item.ProcessName));
            // The confirmation callback runs inside `ApplyMatrixPolicyAsync` only for block
            // requests. The apply delegate forwards the cancellation token to the pipe client.
            var result = await ApplyMatrixPolicyAsync(
                item,
                targetState,
                () => UI.Views.Dialogs.SystemProtectionDialogHelper.ConfirmBlocking(
                    System.Windows.Window.GetWindow(this),
                    item.ProcessName,
                    item.ProtectionLevel),
                (request, ct) => _pipeClient.SetAppAccessControlStateAsync(request, ct));

            if (result is null)
            {
                // A null result means no request was sent, because blocking was not allowed or was
                // declined. The status returns to the ready text instead of reporting an error.
                SetStatus(loc["NetStatusReady"]);
            }
            else
            {
                refreshAfterSuccess = result.Success;
                SetStatus(
                    result.Success
                        ? string.Format(loc["NetUxPolicySaved"], item.ProcessName)
                        : (result.Message ?? loc["NetUxPolicyFailed"]));
            }
        }
        catch (Exception ex)
        {
            App.Log($"NetworkSecurityHub: изменение политики {item.ProcessName} не выполнено: {ex}");
            SetStatus(string.Format(loc["NetUxPolicyError"], ex.Message));
        }
        finally
        {
            // Ровно один репозиториевский источник истины: после успешной
            // операции запрашиваем матрицу заново спустя ViewModel выше.
            picker.SetCurrentValue(System.Windows.Controls.Primitives.Selector.SelectedValueProperty, item.State);
            picker.IsEnabled = true;
            _isApplyingMatrixPolicy = false;
        }

        // The reload runs after `finally` so that `_isApplyingMatrixPolicy` is already false.
        // Called inside the `try`, `LoadAccessMatrixAsync` would return immediately.
        if (refreshAfterSuccess && _isActive)
        {
            await LoadAccessMatrixAsync();
        }
    }

    /// <summary>
    /// Применяет политику доступа выбранного исполняемого файла.
    /// Отдельная статическая точка входа позволяет покрыть happy-path,
    /// отказ демона и отмену потенциально опасной блокировки без необходимости
    /// поднимать WPF-окно, каналы связи и процесс привилегированного ядра.
    /// </summary>
    internal static async Task<FirewallOperationResult?> ApplyMatrixPolicyAsync(
        AppAccessMatrixItemViewModel item,
        AccessControlState targetState,
        Func<bool> confirmBlocking,
        Func<SetAppAccessStateRequest, CancellationToken, Task<FirewallOperationResult>> apply,
        CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(item);
        ArgumentNullException.ThrowIfNull(confirmBlocking);
        ArgumentNullException.ThrowIfNull(apply);
        // `Enum.IsDefined` rejects integers cast to `AccessControlState` that name no member.
        if (!Enum.IsDefined(targetState))
        {
            throw new ArgumentOutOfRangeException(nameof(targetState));
        }

        // Cancellation is checked before any dialog or request, so a cancelled call has no side
        // effects.
        ct.ThrowIfCancellationRequested();
        if (targetState == item.State)
        {
            return null;
        }
        // Блокировка критических подсистем Windows настолько дорога для
        // целостности сеанса, что для неё нужен явный второй шаг —
        // даже если матрица в принципе разрешает эту операцию.
        if (targetState == AccessControlState.Blocked
            && (!item.CanBlock || !confirmBlocking()))
        {
            // Because `&&` and `||` short-circuit, `confirmBlocking` is called only for a block
            // request on an item whose `CanBlock` is true. A non-blockable item returns null
            // without showing a dialog.
            return null;
        }

        var request = new SetAppAccessStateRequest
        {
            ApplicationPath = item.FullPath,
            ProcessName = item.ProcessName,
            TargetState = targetState,
            Scope = AccessRuleScope.Persistent,
        };
        // The delegate's result is used without a null check. The item's state changes only on
        // success, so after a failure the caller's picker reverts to the previous state.
        var result = await apply(request, ct);
        if (result.Success)
        {
            // Источник истины — состояние демона, читаемое после
            // операции, а не значение визуального control'а.
            item.SetState(targetState);
        }
        return result;
    }

    private async void OnResetAppPolicyClick(object sender, RoutedEventArgs e)
    {
        try
        {
            // The row comes from the button's `DataContext`; a click outside a matrix row does
            // nothing.
            var item = (sender as FrameworkElement)?.DataContext as AppAccessMatrixItemViewModel;
            if (item == null) return;

            var request = new SetAppAccessStateRequest
            {
                ApplicationPath = item.FullPath,
                ProcessName = item.ProcessName,
                TargetState = AccessControlState.PromptByDefault,
                Scope = AccessRuleScope.Persistent
            };
            var result = await _pipeClient.SetAppAccessControlStateAsync(request);
            if (result != null && result.Success)
            {
                // Unlike the add handler, a reset updates the row in place and does not reload the
                // matrix.
                item.SetState(AccessControlState.PromptByDefault);
                SetStatus($"Политика {item.ProcessName} сброшена в режим «По запросу».");
            }
            else
            {
                SetStatus(result?.Message ?? "Не удалось сбросить политику.");
            }
        }
        catch (Exception ex)
        {
            SetStatus("Ошибка сброса политики: " + ex.Message);
        }
    }

    private void OnInspectAppRulesClick(object sender, RoutedEventArgs e)
    {
        try
        {
            var item = (sender as FrameworkElement)?.DataContext as AppAccessMatrixItemViewModel;
            if (item == null) return;

            // Reuse existing rule tab deep linking
            MainTabs.SelectedIndex = 2; // NetUxTabRules
            UpdateTabButtons(2);
            if (TxtRuleSearch != null)
            {
                // Prefills the rule search with the process name so the rules tab opens on that
                // program's rules.
                TxtRuleSearch.Text = item.ProcessName;
            }
        }
        catch { }
    }

    public async Task LoadWhitelistAsync()
    {
        // Whitelist and blacklist both live in the access matrix, so each of these loaders simply
        // reloads it.
        await LoadAccessMatrixAsync();
    }

    public async Task LoadBlacklistAsync()
    {
        await LoadAccessMatrixAsync();
    }

    private string? ResolveProcessPathBySocket(LiveConnectionRow row)
    {
        // Rows without a positive PID return null without touching the cache.
        if (row == null || row.Pid <= 0) return null;

        // Cached entries include null for PIDs that failed earlier, so a failing process is not
        // queried again.
        if (_processPathCache.TryGetValue(row.Pid, out var cachedPath))
        {
            return cachedPath;
        }

        try
        {
            using var process = System.Diagnostics.Process.GetProcessById(row.Pid);
            // Reading `MainModule` can throw for processes the current user cannot open, and a PID
            // that has exited makes `GetProcessById` throw. Both cases are caught below and cached
            // as null.
            var path = process.MainModule?.FileName;
            _processPathCache[row.Pid] = path;
            return path;
        }
        catch
        {
            _processPathCache[row.Pid] = null;
            return null;
        }
    }

    private async void OnRowWhitelistClick(object sender, RoutedEventArgs e)
    {
        try
        {
            var row = (sender as FrameworkElement)?.DataContext as LiveConnectionRow;
            if (row == null) return;

            string? exePath = ResolveProcessPathBySocket(row);
            // When no path can be resolved, the process name is sent as the application path
            // instead.
            string pathToAdd = !string.IsNullOrWhiteSpace(exePath) ? exePath : row.ProcessName;

            SetStatus("Добавление в белый список: " + row.ProcessName + "...");
            var request = new SetAppAccessStateRequest
            {
                ApplicationPath = pathToAdd,
                ProcessName = row.ProcessName,
                TargetState = AccessControlState.Allowed,
                Scope = AccessRuleScope.Persistent
            };
            var result = await _pipeClient.SetAppAccessControlStateAsync(request);
            if (result != null && result.Success)
            {
                SetStatus("Процесс " + row.ProcessName + " добавлен в белый список.");
                // Both lists are reloaded because the new rule changes the matrix and the state
                // shown for live connections.
                await LoadAccessMatrixAsync();
                await LoadLiveConnectionsAsync();
            }
            else
            {
                SetStatus(result?.Message ?? "Не удалось добавить в белый список.");
            }
        }
        catch (Exception ex)
        {
            SetStatus("Ошибка добавления сокета в белый список: " + ex.Message);
        }
    }

    private async void OnRowBlacklistClick(object sender, RoutedEventArgs e)
    {
        try
        {
            var row = (sender as FrameworkElement)?.DataContext as LiveConnectionRow;
            if (row == null) return;

            string? exePath = ResolveProcessPathBySocket(row);
            string pathToBlock = !string.IsNullOrWhiteSpace(exePath) ? exePath : row.ProcessName;
            // The protection level is evaluated from the process name and the resolved path, which
            // may be null. That level decides what the confirmation dialog shows.
            var protectionLevel = StartupMonitor.Shared.Models.Firewall.ProcessProtectionHelper
                .EvaluateProtectionLevel(row.ProcessName, exePath);

            // Отменённый запрос — не ошибка и не сигнал отказа демона.
            // Сохраняем прежний текст статуса: отмена — штатный исход.
            if (!UI.Views.Dialogs.SystemProtectionDialogHelper.ConfirmBlocking(
                    System.Windows.Window.GetWindow(this),
                    row.ProcessName,
                    protectionLevel))
            {
                return;
            }

            SetStatus("Блокировка процесса " + row.ProcessName + "...");
            var request = new SetAppAccessStateRequest
            {
                ApplicationPath = pathToBlock,
                ProcessName = row.ProcessName,
                TargetState = AccessControlState.Blocked,
                Scope = AccessRuleScope.Persistent
            };
            var result = await _pipeClient.SetAppAccessControlStateAsync(request);
            if (result != null && result.Success)
            {
                SetStatus("Процесс " + row.ProcessName + " заблокирован.");
                await LoadAccessMatrixAsync();
                await LoadLiveConnectionsAsync();
            }
            else
            {
                SetStatus(result?.Message ?? "Не удалось заблокировать процесс.");
            }
        }
        catch (Exception ex)
        {
            SetStatus("Ошибка блокировки процесса: " + ex.Message);
        }
    }

    private void OnRowKillProcessClick(object sender, RoutedEventArgs e)
    {
        try
        {
            var row = (sender as FrameworkElement)?.DataContext as LiveConnectionRow;
            if (row == null) return;

            // PIDs 0 and 4 are the Windows idle and System processes. Anything at or below 4 is
            // refused before the confirmation.
            if (row.Pid <= 4)
            {
                System.Windows.MessageBox.Show("Нельзя завершить критический системный процесс Windows.", "Защита системы", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Warning);
                return;
            }

            var result = System.Windows.MessageBox.Show(
                $"Принудительно завершить процесс \"{row.ProcessName}\" (PID: {row.Pid})?",
                "Завершение процесса",
                System.Windows.MessageBoxButton.YesNo,
                System.Windows.MessageBoxImage.Warning);

            if (result == System.Windows.MessageBoxResult.Yes)
            {
                // `GetProcessById` throws if the process has already exited, and `Kill` can throw
                // on access denial. Either case ends in the catch below with an error status.
                using var process = System.Diagnostics.Process.GetProcessById(row.Pid);
                process.Kill();
                SetStatus($"Процесс \"{row.ProcessName}\" (PID: {row.Pid}) успешно завершён.");
                // The connection reload is not awaited, because this handler is synchronous.
                _ = LoadLiveConnectionsAsync();
            }
        }
        catch (Exception ex)
        {
            SetStatus("Ошибка завершения процесса: " + ex.Message);
        }
    }

    // Обновление визуального статуса в StatusBar панели
    private void SetStatus(string message)
    {
        try
        {
            // Calls from other threads are re-posted to the UI dispatcher and return at once, so
            // the text changes asynchronously.
            if (!Dispatcher.CheckAccess())
            {
                Dispatcher.BeginInvoke(new Action<string>(SetStatus), message);
                return;
            }

            // A plain message clears any stored localization key and arguments, so it is no longer
            // marked as a localized status.
            _localizedStatusKey = null;
            _localizedStatusArguments = Array.Empty<object>();
            TxtStatus.Text = message ?? string.Empty;
        }
        catch (Exception ex)
        {
            App.Log("NetworkSecurityHubView: статус не обновлён: " + ex.Message);
        }
    }

    private void SetLocalizedStatus(string key, params object[] arguments)
    {
        // `SetStatus` clears the key first, so the key and arguments must be assigned after it;
        // reversing the order would wipe them straight away.
        SetStatus(LocalizationService.Instance.Format(key, arguments));
        _localizedStatusKey = key;
        _localizedStatusArguments = arguments;
    }

    private void UpdateRuleFilterVisuals()
    {
        try
        {
            // Only `FilterAll` is checked for null, as a sign that the named controls exist.
            // Checked filters are shown bold and the rest normal.
            if (FilterAll == null) return;
            FilterAll.FontWeight = FilterAll.IsChecked == true ? System.Windows.FontWeights.Bold : System.Windows.FontWeights.Normal;
            FilterInbound.FontWeight = FilterInbound.IsChecked == true ? System.Windows.FontWeights.Bold : System.Windows.FontWeights.Normal;
            FilterOutbound.FontWeight = FilterOutbound.IsChecked == true ? System.Windows.FontWeights.Bold : System.Windows.FontWeights.Normal;
            FilterBlocking.FontWeight = FilterBlocking.IsChecked == true ? System.Windows.FontWeights.Bold : System.Windows.FontWeights.Normal;
            FilterManaged.FontWeight = FilterManaged.IsChecked == true ? System.Windows.FontWeights.Bold : System.Windows.FontWeights.Normal;
        }
        catch { } // Игнорируем жесткие ошибки рендеринга UI-примитивов
    }

    private void UpdateConnectionsFilterVisuals()
    {
        try
        {
            // Same pattern as the rule filters: `RbConnAll` stands in for all five radio buttons,
            // and the checked one is drawn bold.
            if (RbConnAll == null) return;
            RbConnAll.FontWeight = RbConnAll.IsChecked == true ? System.Windows.FontWeights.Bold : System.Windows.FontWeights.Normal;
            RbConnWan.FontWeight = RbConnWan.IsChecked == true ? System.Windows.FontWeights.Bold : System.Windows.FontWeights.Normal;
            RbConnLan.FontWeight = RbConnLan.IsChecked == true ? System.Windows.FontWeights.Bold : System.Windows.FontWeights.Normal;
            RbConnEstablished.FontWeight = RbConnEstablished.IsChecked == true ? System.Windows.FontWeights.Bold : System.Windows.FontWeights.Normal;
            RbConnListening.FontWeight = RbConnListening.IsChecked == true ? System.Windows.FontWeights.Bold : System.Windows.FontWeights.Normal;
        }
        catch { } // Игнорируем жесткие ошибки рендеринга UI-примитивов
    }
}
