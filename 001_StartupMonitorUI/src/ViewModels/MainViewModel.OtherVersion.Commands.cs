using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;
using System.Runtime.InteropServices;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using StartupMonitor.Shared.Contracts;
using StartupMonitor.Shared.Helpers;
using StartupMonitor.Shared.Infrastructure;
using StartupMonitor.Shared.Models;
using StartupMonitor.Shared.Services;
using StartupMonitor.UI.Services;

namespace StartupMonitor.UI.ViewModels;

/// <summary>
/// Главная ViewModel для окна мониторинга автозагрузки.
/// Координирует работу с сервисом, фильтрацией и UI-состоянием через MVVM.
/// </summary>
public partial class MainViewModel : ObservableObject, IDisposable
{
    // ==================== Фильтрация ====================


    [RelayCommand]
    private async Task TestAiConnectionAsync()
    {
        var success = await _virusTotalService.ValidateAiKeyAsync();
        var message = success
            ? LocalizationService.Instance["AiConnectionSuccess"]
            : LocalizationService.Instance["AiConnectionFailed"];
        var title = LocalizationService.Instance["Success"];

        ShowThemedMessageBox(message, title, MessageBoxButton.OK,
            success ? MessageBoxImage.Information : MessageBoxImage.Warning);
    }
    [RelayCommand]
    private async Task TestKasperskyConnectionAsync()
    {
        var success = await _kasperskyCtClient.ValidateApiKeyAsync();
        var message = success
            ? LocalizationService.Instance["KasperskyConnectionSuccess"]
            : LocalizationService.Instance["KasperskyConnectionFailed"];
        var title = LocalizationService.Instance["Success"];

        ShowThemedMessageBox(message, title, MessageBoxButton.OK,
            success ? MessageBoxImage.Information : MessageBoxImage.Warning);
    }

    [RelayCommand]
    private async Task ScanKasperskyEntryAsync(object? parameter)
    {
        var target = parameter as StartupEntry ?? SelectedEntry;
        if (target == null) return;

        var success = await _kasperskyCollectorService.ImportForEntryAsync(target.FilePath);
        target.NotifyStatusRefresh();
        
        if (success)
        {
            ShowThemedMessageBox(
                LocalizationService.Instance["ScanComplete"],
                LocalizationService.Instance["Success"],
                MessageBoxButton.OK,
                MessageBoxImage.Information);
                
            ToastTitle = LocalizationService.Instance["ScanComplete"];
            ToastMessage = target.FileName;
            IsToastVisible = true;
        }
        else
        {
            ShowThemedMessageBox(
                LocalizationService.Instance["KasperskyScanFailed"],
                LocalizationService.Instance["Error"],
                MessageBoxButton.OK,
                MessageBoxImage.Warning);
        }
    }

    [RelayCommand]
    private async Task TestTelegramAsync()
    {
        var success = await _telegramNotificationService.SendTestMessageAsync();
        var message = success
            ? LocalizationService.Instance["TelegramConnectionSuccess"]
            : LocalizationService.Instance["TelegramConnectionFailed"];
        var title = LocalizationService.Instance["Success"];

        ShowThemedMessageBox(message, title, MessageBoxButton.OK,
            success ? MessageBoxImage.Information : MessageBoxImage.Warning);
    }

    [RelayCommand]
    private async Task TestDiscordAsync()
    {
        var (success, _, error) = await _discordNotificationService.SendTestMessageAsync();
        var message = success
            ? LocalizationService.Instance["DiscordConnectionSuccess"]
            : LocalizationService.Instance["DiscordConnectionFailed"] + "\n" + (error ?? "Unknown error");
        var title = LocalizationService.Instance["Success"];

        ShowThemedMessageBox(message, title, MessageBoxButton.OK,
            success ? MessageBoxImage.Information : MessageBoxImage.Warning);
    }

    [RelayCommand]
    private async Task CheckForUpdatesAsync()
    {
        var result = await _updateService.CheckForUpdatesAsync(force: true);

        if (result != null)
        {
            var currentVersion = $"v{result.CurrentVersion.Major}.{result.CurrentVersion.Minor}.{result.CurrentVersion.Build}";
            var titleFormat = LocalizationService.Instance["NewVersionTitle"];
            var updateMessage = string.Format(CultureInfo.CurrentUICulture, titleFormat, result.NewVersionTag, currentVersion);
            
            var res = ShowThemedMessageBox(updateMessage,
                LocalizationService.Instance["UpdateAvailableHeader"], MessageBoxButton.YesNo, MessageBoxImage.Information);
            if (res == MessageBoxResult.Yes)
            {
                await _updateService.ApplyUpdateAsync(result);
            }
        }
        else
        {
            ShowThemedMessageBox(LocalizationService.Instance["NoUpdatesBody"], 
                LocalizationService.Instance["NoUpdatesAvailableHeader"], MessageBoxButton.OK, MessageBoxImage.Information);
        }
    }

    [RelayCommand]
    private async Task TogglePauseMonitoringAsync()
    {
        IsPaused = !IsPaused;

        if (!IsPaused)
        {
            await LoadDataAsync();
        }
    }

    [RelayCommand]
    private void OpenSystemInfo()
    {
        var window = new SystemInfoWindow();
        window.ShowDialog();
    }

    [RelayCommand]
    private void OpenSnapshots()
    {
        var window = new SnapshotsWindow { Owner = Application.Current.MainWindow };
        if (window.ShowDialog() == true && window.DataChanged)
        {
            // Снимок был загружен для сравнения, перезагружаем данные
            _ = LoadDataAsync();
        }
    }

    [RelayCommand]
    private void ResetSnapshotComparison()
    {
        IsComparisonMode = false;
        _comparisonKeys.Clear();
        StatusText = LocalizationService.Instance["StatusReady"];
        foreach (var entry in _allEntries)
        {
            entry.IsNew = false;
        }
        _ = LoadDataAsync();
    }

    [RelayCommand]
    private async Task ConnectAsync()
    {
        try
        {
            // Request elevation if not already elevated
            if (!_startupService.IsElevated)
            {
                var result = ShowThemedMessageBox(
                    LocalizationService.Instance["AdminRequired"],
                    LocalizationService.Instance["ElevationRequired"],
                    MessageBoxButton.YesNo,
                    MessageBoxImage.Question);
                
                if (result == MessageBoxResult.Yes)
                {
                    _startupService.RequestElevation();
                    return;
                }
            }
            
            StatusText = LocalizationService.Instance["StatusConnecting"];
            
            // Try to connect to existing service
            var connected = await _startupService.TryConnectAsync();
            
            if (connected)
            {
                IsConnected = true;
#if DEBUG
                StatusText = LocalizationService.Instance["StatusConnectedDebug"];
#else
                StatusText = LocalizationService.Instance["StatusConnected"];
#endif
                
                // Создаем снимок текущего состояния, если его нет (для пользователей старых версий)
                var snapshotService = new Shared.Services.SnapshotService();
                _ = snapshotService.CreateSnapshotIfNeededAsync(IsElevated);
                
                await LoadDataAsync();
                
                // Load and apply BootTime if VM supports it
                var bootTime = await _startupService.GetLastBootTimeAsync();
                if (bootTime.HasValue)
                {
                    ApplyBootTimeSchedule();
                }
            }
            else
            {
                StatusText = LocalizationService.Instance["StatusFailed"];
            }
        }
        catch (Exception ex)
        {
            StatusText = string.Format(CultureInfo.CurrentUICulture, LocalizationService.Instance["StatusConnectError"], ex.Message);
        }
    }

    [RelayCommand]
    private async Task LoadDataAsync()
    {
        if (IsLoading || IsPaused)
        {
            return;
        }

        IsLoading = true;
        
        try
        {
            StatusText = LocalizationService.Instance["StatusLoading"];
            
            // ОПТИМИЗАЦИЯ #1: Загрузка разделами (сначала быстрые, потом медленные)
            // 1. Сначала загружаем state БЕЗ Authenticode (быстро)
            var (newEntries, currentHashes) = await _startupService.QueryAllAsync(loadAuthenticodeSync: false);
            
            // Run expensive per-entry I/O concurrently to keep UI responsive
            await Task.WhenAll(ApplyHistoricalTimestampsAsync(newEntries), newEntries.Count > 0 ? _blacklistService.ApplyBlacklistAsync(newEntries) : Task.CompletedTask);
            
            // MERGE: Preserve load order on refresh by keeping existing order and only adding new items at the end
            if (_allEntries.Count == 0)
            {
                _allEntries = new List<StartupEntry>(newEntries);
            }
            else
            {
                // Snapshot current items to retain order
                var existingItems = _allEntries.ToList();
                var newItemsSet = new Dictionary<string, StartupEntry>(StringComparer.OrdinalIgnoreCase);
                foreach (var ne in newEntries) newItemsSet[ne.GetEntryKey()] = ne;
                
                var merged = new List<StartupEntry>();
                
                // 1. Keep existing entries that still exist (preserving order)
                foreach (var entry in existingItems)
                {
                    if (newItemsSet.ContainsKey(entry.GetEntryKey()))
                    {
                        merged.Add(entry);
                        newItemsSet.Remove(entry.GetEntryKey());
                    }
                }
                
                // 2. Add remaining new entries at the end
                merged.AddRange(newItemsSet.Values);
                
                // 3. Remove entries that no longer exist in newEntries (from unmodified list)
                _allEntries = merged;
            }
            
            // ОПТИМИЗАЦИЯ #3: Параллельная улучшенная FileExists проверка
            await Task.Run(() => _startupService.PopulateFileExistsParallel(_allEntries));
            
            // Reset filter to refresh data
            ApplyFilter();
            
            // Initialize next scheduled task
            UpdateNextScheduledTask();
            
            // Clear removed keys since we just loaded fresh data
            _removedKeysFromUI.Clear();
            
            // Clear badge now that user is viewing fresh data
            if (App.Current is App app)
            {
                await app.ClearBadgeAsync();
            }
            
            // TriState.Value → Apply дорогой (CreateResource × 2, перестройка
            // VisualStateManager триггеров на каждом StartupCard). Если значение
            // не меняется между refresh — пропускаем Apply (экономия ~5-10% CPU
            // idle).
            if (_cachedColorState != _themeService.CurrentColorState)
            {
                _themeService.Apply(_themeService.CurrentColorState);
            }
            _currentMaxImpact = CalculateMaxImpact();

            // Первичная инициализация popular baseline: если нет сохранённых данных,
            // отправляем все текущие записи без FileSizeBytes на сервер.
            // ВАЖНО: делаем это сразу после первой загрузки, не дожидаясь ProcessPopularBaseline,
            // чтобы статистика была полной даже при первом запуске.
            // НЕ ждём завершения — выполняем в фоне, чтобы не блокировать UI.
            try
            {
                var popularService = MainWindow.PopularStartupsService;
                var ps = popularService.GetCurrentSettings();
                if (ps.TotalEntriesInCloud == 0 && ps.AllKnownEntries == null)
                {
                    // Первый запуск — отправляем ВСЕ записи без FileSizeBytes на сервер
                    _ = Task.Run(async () =>
                    {
                        if (!StartupVpnProbe.WaitIfVpnActive("PopularBaseline-Init")) return;
                        await popularService.ComputePopularStartupsAsync(isFullScan: true);
                        var stats = popularService.GetCurrentSettings();
                        System.Diagnostics.Debug.WriteLine($"[MainViewModel] Initial baseline sent: {stats.TotalEntriesInCloud} unique entries on server");
                        // Диагностика: какие записи уже на сервере
                        if (stats.AllKnownEntries != null)
                        {
                            System.Diagnostics.Debug.WriteLine("[MainViewModel] === KnownEntries from server (first 10) ===");
                            foreach (var (name, count) in stats.AllKnownEntries.OrderByDescending(kvp => kvp.Value).Take(10))
                            {
                                System.Diagnostics.Debug.WriteLine($"[MainViewModel]   {name} -> {count}");
                            }
                        }
                    });
                }
            }
            catch (Exception ex)
            {
                System.Diagnostics.Debug.WriteLine($"[MainViewModel] Baseline init error: {ex.Message}");
            }
            
            // Save snapshot (только при первом запуске, если снимка нет)
            try
            {
                var snapshotService = new SnapshotService();
                _ = snapshotService.CreateSnapshotIfNeededAsync(IsElevated);
            }
            catch
            {
                // Ignore snapshot errors
            }
            
            StatusText = LocalizationService.Instance["StatusReady"];
            
            // ОПТИМИЗАЦИЯ #1: Загружаем медленные данные (Authenticode, VT, Kaspersky) в фоне
            // Запускаем асинхронно без блокировки UI
            _appLoadCts?.Cancel();
            if (_authenticodeEarlyCts != null)
            {
                _authenticodeEarlyCts.Cancel();
                _authenticodeEarlyCts.Dispose();
            }
            if (_authenticodeAligningCts != null)
            {
                _authenticodeAligningCts.Cancel();
                _authenticodeAligningCts.Dispose();
                _authenticodeAligningCts = null;
            }
            _ = LoadSlowDataInBackgroundAsync();
        }
        catch (Exception ex)
        {
            StatusText = string.Format(CultureInfo.CurrentUICulture, LocalizationService.Instance["StatusLoadError"], ex.Message);
        }
        finally
        {
            IsLoading = false;
        }
    }

    [RelayCommand]
    private void SortByName()
    {
        ToggleSort(s => s.FileName, s => s.FileName);
    }

    [RelayCommand]
    private void SortByDate()
    {
        ToggleSort(s => s.DetectedDate, s => s.DetectedDate);
    }

    [RelayCommand]
    private void SortByPublisher()
    {
        ToggleSort(
            s => s.SignatureStatus.Equals(LocalizationService.Instance["PublisherVerified"], StringComparison.OrdinalIgnoreCase) ? 0 : 1,
            s => s.SignatureStatus.Equals(LocalizationService.Instance["PublisherVerified"], StringComparison.OrdinalIgnoreCase) ? 1 : 0);
        // Secondary sort by PublisherName within each group
        var current = _listViewSorter.SortDescription;
        if (current.PropertyName != null && current.Direction != ListSortDirection.Ascending)
        {
            _publisherSortDir = ListSortDirection.Ascending;
            ColPublisherDir = Icons.UpArrow;
            var secondary = new SortDescription(nameof(StartupEntry.PublisherName), ListSortDirection.Ascending);
            ApplySort(new[] { _listViewSorter.SortDescription, secondary });
        }
    }

    [RelayCommand]
    private void SortByImpact()
    {
        ToggleSort(s => s.BootImpactScore, s => s.BootImpactScore);
    }

    [RelayCommand]
    private void SortByStatus()
    {
        ToggleSort(s => s.Status, s => s.Status);
    }

    [RelayCommand]
    private void SortByRating()
    {
        ToggleSort(s => (int)s.StatusColor, s => (int)s.StatusColor);
    }

    [RelayCommand]
    private void SortByKaspersky()
    {
        var current = _listViewSorter.SortDescription;
        if (current.PropertyName == nameof(StartupEntry.KasperskyVerdict))
        {
            ToggleSort(public_KasperskyVerdictGroup, s => s.KasperskyVerdict);
        }
        else
        {
            ToggleSort(s => s.KasperskyVerdict, s => s.KasperskyVerdict);
        }
    }

    [RelayCommand]
    private void FilterAll()
    {
        CategoryFilter = StartupCategoryFilter.All;
        ApplyFilter();
    }

    [RelayCommand]
    private void FilterRegistry()
    {
        CategoryFilter = StartupCategoryFilter.Registry;
        ApplyFilter();
    }

    [RelayCommand]
    private void FilterFolder()
    {
        CategoryFilter = StartupCategoryFilter.Folder;
        ApplyFilter();
    }

    [RelayCommand]
    private void FilterTasks()
    {
        CategoryFilter = StartupCategoryFilter.Tasks;
        ApplyFilter();
    }

    [RelayCommand]
    private void FilterServices()
    {
        CategoryFilter = StartupCategoryFilter.Services;
        ApplyFilter();
    }

    [RelayCommand]
    private void FilterRecent()
    {
        CategoryFilter = StartupCategoryFilter.Recent;
        ApplyFilter();
    }

    [RelayCommand]
    private void FilterOther()
    {
        CategoryFilter = StartupCategoryFilter.Other;
        ApplyFilter();
    }

    [RelayCommand]
    private async Task DisableEntryAsync(string? filePath)
    {
        var entry = _allEntries.FirstOrDefault(e => string.Equals(e.FilePath, filePath, StringComparison.OrdinalIgnoreCase)) 
                    ?? FilteredEntries.FirstOrDefault(e => string.Equals(e.FilePath, filePath, StringComparison.OrdinalIgnoreCase));
        
        if (entry == null) return;

        try
        {
            StatusText = string.Format(CultureInfo.CurrentUICulture, LocalizationService.Instance["StatusDisabling"], entry.FileName);
            var success = await _startupService.DisableByFilePathAsync(entry.FilePath);
            if (success)
            {
                entry.IsEnabled = false;
                StatusText = string.Format(CultureInfo.CurrentUICulture, LocalizationService.Instance["StatusDisabled"], entry.FileName);
                ApplyFilter();
                
                ToastTitle = LocalizationService.Instance["ToastDisabledTitle"];
                ToastMessage = entry.FileName;
                IsToastVisible = true;
            }
            else
            {
                StatusText = string.Format(CultureInfo.CurrentUICulture, LocalizationService.Instance["ErrorDisable"], entry.FileName);
            }
        }
        catch (Exception ex)
        {
            StatusText = string.Format(CultureInfo.CurrentUICulture, LocalizationService.Instance["ErrorDisableEx"], ex.Message);
        }
    }

    [RelayCommand]
    private async Task EnableEntryAsync(string? filePath)
    {
        var entry = _allEntries.FirstOrDefault(e => string.Equals(e.FilePath, filePath, StringComparison.OrdinalIgnoreCase)) 
                    ?? FilteredEntries.FirstOrDefault(e => string.Equals(e.FilePath, filePath, StringComparison.OrdinalIgnoreCase));

        if (entry == null) return;

        try
        {
            StatusText = string.Format(CultureInfo.CurrentUICulture, LocalizationService.Instance["StatusEnabling"], entry.FileName);
            bool success;
            
            if (entry.ConfigPath?.EndsWith(".disabled", StringComparison.OrdinalIgnoreCase) == true)
            {
                // Rename config file back
                var originalPath = entry.ConfigPath.Substring(0, entry.ConfigPath.Length - ".disabled".Length);
                if (File.Exists(entry.ConfigPath))
                {
                    File.Move(entry.ConfigPath, originalPath);
                    entry.ConfigPath = originalPath;
                    entry.IsEnabled = true;
                    StatusText = string.Format(CultureInfo.CurrentUICulture, LocalizationService.Instance["StatusEnabled"], entry.FileName);
                    ApplyFilter();
                    
                    ToastTitle = LocalizationService.Instance["ToastEnabledTitle"];
                    ToastMessage = entry.FileName;
                    IsToastVisible = true;
                }
                else
                {
                    StatusText = string.Format(CultureInfo.CurrentUICulture, LocalizationService.Instance["ErrorEnableFileNotFound"], entry.ConfigPath);
                }
            }
            else
            {
                success = await _startupService.EnableByFilePathAsync(entry.FilePath);
                if (success)
                {
                    entry.IsEnabled = true;
                    StatusText = string.Format(CultureInfo.CurrentUICulture, LocalizationService.Instance["StatusEnabled"], entry.FileName);
                    ApplyFilter();
                    
                    ToastTitle = LocalizationService.Instance["ToastEnabledTitle"];
                    ToastMessage = entry.FileName;
                    IsToastVisible = true;
                }
                else
                {
                    StatusText = string.Format(CultureInfo.CurrentUICulture, LocalizationService.Instance["ErrorEnable"], entry.FileName);
                }
            }
        }
        catch (Exception ex)
        {
            StatusText = string.Format(CultureInfo.CurrentUICulture, LocalizationService.Instance["ErrorEnableEx"], ex.Message);
        }
    }

    [RelayCommand]
    private async Task ToggleEntryAsync(string? filePath)
    {
        var entry = _allEntries.FirstOrDefault(e => string.Equals(e.FilePath, filePath, StringComparison.OrdinalIgnoreCase)) 
                    ?? FilteredEntries.FirstOrDefault(e => string.Equals(e.FilePath, filePath, StringComparison.OrdinalIgnoreCase));

        if (entry == null) return;

        if (entry.IsEnabled)
        {
            await DisableEntryAsync(filePath);
        }
        else
        {
            await EnableEntryAsync(filePath);
        }
    }

    [RelayCommand]
    private async Task SetDelayedEntryAsync(string? filePath)
    {
        var entry = _allEntries.FirstOrDefault(e => string.Equals(e.FilePath, filePath, StringComparison.OrdinalIgnoreCase)) 
                    ?? FilteredEntries.FirstOrDefault(e => string.Equals(e.FilePath, filePath, StringComparison.OrdinalIgnoreCase));

        if (entry == null) return;

        try
        {
            StatusText = string.Format(CultureInfo.CurrentUICulture, LocalizationService.Instance["StatusDelaying"], entry.FileName);
            
            var success = await _startupService.SetDelayStartByFilePathAsync(entry.FilePath, 30);
            if (success)
            {
                entry.IsEnabled = false;
                StatusText = string.Format(CultureInfo.CurrentUICulture, LocalizationService.Instance["StatusDelayed"], entry.FileName, 30);
                ApplyFilter();
            }
            else
            {
                StatusText = string.Format(CultureInfo.CurrentUICulture, LocalizationService.Instance["ErrorDelay"], entry.FileName);
            }
        }
        catch (Exception ex)
        {
            StatusText = string.Format(CultureInfo.CurrentUICulture, LocalizationService.Instance["ErrorDelayEx"], ex.Message);
        }
    }

    [RelayCommand]
    private async Task CancelDelayedEntryAsync(string? filePath)
    {
        var entry = _allEntries.FirstOrDefault(e => string.Equals(e.FilePath, filePath, StringComparison.OrdinalIgnoreCase)) 
                    ?? FilteredEntries.FirstOrDefault(e => string.Equals(e.FilePath, filePath, StringComparison.OrdinalIgnoreCase));

        if (entry == null) return;

        try
        {
            StatusText = string.Format(CultureInfo.CurrentUICulture, LocalizationService.Instance["StatusCancelingDelay"], entry.FileName);
            
            var success = await _startupService.CancelDelayStartByFilePathAsync(entry.FilePath);
            if (success)
            {
                entry.IsEnabled = true;
                StatusText = string.Format(CultureInfo.CurrentUICulture, LocalizationService.Instance["StatusDelayCanceled"], entry.FileName);
                ApplyFilter();
            }
            else
            {
                StatusText = string.Format(CultureInfo.CurrentUICulture, LocalizationService.Instance["ErrorCancelDelay"], entry.FileName);
            }
        }
        catch (Exception ex)
        {
            StatusText = string.Format(CultureInfo.CurrentUICulture, LocalizationService.Instance["ErrorGeneric"], ex.Message);
        }
    }

    [RelayCommand]
    private async Task LaunchDelayedEntryAsync(string? filePath)
    {
        var entry = _allEntries.FirstOrDefault(e => string.Equals(e.FilePath, filePath, StringComparison.OrdinalIgnoreCase)) 
                    ?? FilteredEntries.FirstOrDefault(e => string.Equals(e.FilePath, filePath, StringComparison.OrdinalIgnoreCase));

        if (entry == null) return;

        try
        {
            StatusText = string.Format(CultureInfo.CurrentUICulture, LocalizationService.Instance["StatusLaunching"], entry.FileName);
            
            var success = await _startupService.LaunchNowByFilePathAsync(entry.FilePath);
            if (success)
            {
                StatusText = string.Format(CultureInfo.CurrentUICulture, LocalizationService.Instance["StatusLaunching"], entry.FileName);
            }
            else
            {
                StatusText = string.Format(CultureInfo.CurrentUICulture, LocalizationService.Instance["ErrorGeneric"], entry.FileName);
            }
        }
        catch (Exception ex)
        {
            StatusText = string.Format(CultureInfo.CurrentUICulture, LocalizationService.Instance["ErrorGeneric"], ex.Message);
        }
    }

    [RelayCommand]
    private async Task ExportReportAsync()
    {
        try
        {
            StatusText = LocalizationService.Instance["StatusExporting"];
            
            var dateStr = DateTime.Now.ToString("yyyy-MM-dd_HH-mm-ss");
            var fileName = $"Sevens_Startup_Report_{dateStr}.csv";
            var reportPath = Path.Combine(AppPaths.BaseDir, fileName);
            
            var csv = ExportHelper.GenerateCsvReport(_allEntries);
            await File.WriteAllTextAsync(reportPath, csv);
            
            StatusText = LocalizationService.Instance["StatusExported"];
            
            // Показываем кастомный Toast внутри окна вместо стандартного MessageBox
            ToastTitle = LocalizationService.Instance["ExportComplete"];
            ToastMessage = fileName;
            IsToastVisible = true;
        }
        catch (Exception ex)
        {
            StatusText = string.Format(CultureInfo.CurrentUICulture, LocalizationService.Instance["ErrorExport"], ex.Message);
        }
    }

    [RelayCommand]
    private void OpenFileLocation(string? filePath)
    {
        if (string.IsNullOrWhiteSpace(filePath)) return;
        
        if (Directory.Exists(filePath))
        {
            Process.Start(new ProcessStartInfo("explorer.exe", $"\"{filePath}\"") { UseShellExecute = true });
        }
        else if (File.Exists(filePath))
        {
            Process.Start(new ProcessStartInfo("explorer.exe", $"/select,\"{filePath}\"") { UseShellExecute = true });
        }
    }

    [RelayCommand]
    private void CopyFilePath(string? path)
    {
        if (string.IsNullOrWhiteSpace(path)) return;
        try
        {
            Clipboard.SetText(path);
            StatusText = LocalizationService.Instance["PathCopied"];
        }
        catch
        {
            // Ignore clipboard errors silently
        }
    }

    [RelayCommand]
    private async Task BlockEntryByIdAsync(string? filePath)
    {
        var entry = _allEntries.FirstOrDefault(e => string.Equals(e.FilePath, filePath, StringComparison.OrdinalIgnoreCase)) 
                    ?? FilteredEntries.FirstOrDefault(e => string.Equals(e.FilePath, filePath, StringComparison.OrdinalIgnoreCase));

        if (entry == null) return;

        await BlockEntryAsync(entry);
    }

    [RelayCommand]
    private async Task BlockEntryAsync(StartupEntry? entry)
    {
        if (entry == null) return;

        var result = ShowThemedMessageBox(
            string.Format(CultureInfo.CurrentUICulture, LocalizationService.Instance["ConfirmBlockMsg"], entry.FileName),
            LocalizationService.Instance["ConfirmBlock"],
            MessageBoxButton.YesNo,
            MessageBoxImage.Warning);

        if (result != MessageBoxResult.Yes) return;

        try
        {
            StatusText = string.Format(CultureInfo.CurrentUICulture, LocalizationService.Instance["StatusBlocking"], entry.FileName);
            var (success, backupPath) = await _startupService.BlockEntryAsync(entry);
            if (success)
            {
                if (entry.IsLogonSchedulerTask || entry.IsClassicTask)
                {
                    entry.IsTaskShadowed = true;
                }
                else
                {
                    _allEntries.Remove(entry);
                }

                ApplyFilter();

                StatusText = string.Format(CultureInfo.CurrentUICulture, LocalizationService.Instance["StatusBlocked"], entry.FileName);
                UpdateNextScheduledTask();
                
                ToastTitle = LocalizationService.Instance["ToastBlockedTitle"];
                ToastMessage = entry.FileName;
                IsToastVisible = true;
            }
            else
            {
                StatusText = string.Format(CultureInfo.CurrentUICulture, LocalizationService.Instance["ErrorBlock"], entry.FileName);
            }
        }
        catch (Exception ex)
        {
            StatusText = string.Format(CultureInfo.CurrentUICulture, LocalizationService.Instance["ErrorBlock"], ex.Message);
        }
    }

    [RelayCommand]
    private async Task RemoveFromSystemAsync(string? filePath)
    {
        var entry = _allEntries.FirstOrDefault(e => string.Equals(e.FilePath, filePath, StringComparison.OrdinalIgnoreCase)) 
                    ?? FilteredEntries.FirstOrDefault(e => string.Equals(e.FilePath, filePath, StringComparison.OrdinalIgnoreCase));

        if (entry == null) return;

        var result = ShowThemedMessageBox(
            string.Format(CultureInfo.CurrentUICulture, 
                LocalizationService.Instance["ConfirmRemoveMsg"], 
                entry.DisplayName ?? entry.FileName),
            LocalizationService.Instance["ConfirmRemove"],
            MessageBoxButton.YesNoCancel,
            MessageBoxImage.Warning);

        if (result != MessageBoxResult.Yes) return;

        try
        {
            StatusText = string.Format(CultureInfo.CurrentUICulture, 
                LocalizationService.Instance["StatusRemoving"], 
                entry.DisplayName ?? entry.FileName);
                
            var (success, backupPath, newHash) = await _startupService.RemoveEntryCompleteAsync(entry);
            
            if (success)
            {
                _allEntries.Remove(entry);
                ApplyFilter();

                StatusText = string.Format(CultureInfo.CurrentUICulture, 
                    LocalizationService.Instance["StatusRemoved"], 
                    entry.DisplayName ?? entry.FileName);
                
                ToastTitle = LocalizationService.Instance["ToastRemovedTitle"];
                ToastMessage = entry.DisplayName ?? entry.FileName;
                IsToastVisible = true;

                if (!string.IsNullOrEmpty(entry.FilePath))
                {
                    _removedKeysFromUI.Add(entry.GetEntryKey());
                    if (!string.IsNullOrEmpty(newHash))
                    {
                        _removedKeysFromUI.Add($"{entry.Source}|{entry.FileName}|{newHash}");
                        FileHashCache[entry.FilePath] = newHash;
                    }
                }
            }
            else
            {
                StatusText = string.Format(CultureInfo.CurrentUICulture, 
                    LocalizationService.Instance["ErrorRemove"], 
                    entry.DisplayName ?? entry.FileName);
            }
        }
        catch (Exception ex)
        {
            StatusText = string.Format(CultureInfo.CurrentUICulture, 
                LocalizationService.Instance["ErrorRemoveEx"], 
                entry.DisplayName ?? entry.FileName, 
                ex.Message);
        }
    }

    [RelayCommand]
    private async Task RestoreEntryAsync(string? filePath)
    {
        var entry = _allEntries.FirstOrDefault(e => string.Equals(e.FilePath, filePath, StringComparison.OrdinalIgnoreCase)) 
                    ?? FilteredEntries.FirstOrDefault(e => string.Equals(e.FilePath, filePath, StringComparison.OrdinalIgnoreCase));

        if (entry == null) return;
        
        var result = ShowThemedMessageBox(
            string.Format(CultureInfo.CurrentUICulture, LocalizationService.Instance["ConfirmRestoreMsg"], entry.FileName),
            LocalizationService.Instance["ConfirmRestore"],
            MessageBoxButton.YesNo,
            MessageBoxImage.Question);

        if (result != MessageBoxResult.Yes) return;

        try
        {
            StatusText = string.Format(CultureInfo.CurrentUICulture, LocalizationService.Instance["StatusRestoring"], entry.FileName);
            var (success, registryError, isAlreadyRestored) = await _startupService.RestoreFromBackupAsync(entry);
            entry.NotifyStatusRefresh(); // force TaskStatus + ShadowStatus refresh to unblock Wip-locks
            if (success)
            {
                // Сохраняем состояние изменения до применения фильтра, чтобы не оказаться на неправильной вкладке
                bool goToSuspicious = entry.StatusColor == ColorState.Red || entry.StatusColor == ColorState.Orange;
                
                entry.IsEnabled = true;
                if (!goToSuspicious)
                {
                    entry.StatusColor = ColorState.Green;
                }
                
                // Очистка Defender-метрик после успешного restore
                entry.DefenderThreatType = null;
                entry.DefenderThreatName = null;
                entry.DefenderLastActionResult = null;
                entry.QuarantineContentHash = null;
                
                ApplyFilter();
                
                if (goToSuspicious && SelectedTabIndex != 0)
                {
                    SelectedTabIndex = 0;
                }
                else if (!goToSuspicious && SelectedTabIndex != 1)
                {
                    SelectedTabIndex = 1;
                }
                
                ToastTitle = LocalizationService.Instance["ToastRestoredTitle"];
                ToastMessage = entry.FileName;
                IsToastVisible = true;

                string successMessage = isAlreadyRestored 
                    ? LocalizationService.Instance["AlreadyRestored"] 
                    : LocalizationService.Instance["StatusRestored"];
                    
                StatusText = string.Format(CultureInfo.CurrentUICulture, successMessage, entry.FileName);
            }
            else
            {
                StatusText = !string.IsNullOrEmpty(registryError) 
                    ? registryError 
                    : string.Format(CultureInfo.CurrentUICulture, LocalizationService.Instance["ErrorRestore"], entry.FileName);
            }
        }
        catch (Exception ex)
        {
            StatusText = string.Format(CultureInfo.CurrentUICulture, LocalizationService.Instance["ErrorRestore"], ex.Message);
        }
    }

    [RelayCommand]
    private async Task CleanStaleConfigAsync()
    {
        var staleEntries = _allEntries.Where(e => e.IsStaleConfig).ToList();
        if (staleEntries.Count == 0)
        {
            ShowThemedMessageBox($"{LocalizationService.Instance["StaleConfigTitle"]} 0",
                LocalizationService.Instance["Information"], MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        var result = ShowThemedMessageBox(
            string.Format(CultureInfo.CurrentUICulture, LocalizationService.Instance["StaleConfigConfirmBody"], staleEntries.Count),
            LocalizationService.Instance["StaleConfigConfirm"],
            MessageBoxButton.YesNoCancel,
            MessageBoxImage.Question);

        if (result != MessageBoxResult.Yes) return;

        IsLoading = true;
        int removedCount = 0;
        try
        {
            var managed = await ManagedRegistryEntry.LoadAsync();
            var managedDisabled = await ManagedRegistryEntry.LoadDisabledAsync();

            foreach (var entry in staleEntries)
            {
                var fileNameWithoutExt = Path.GetFileNameWithoutExtension(entry.FileName);
                var disabledCompound = $"{entry.Source}/{fileNameWithoutExt}";

                managed.Remove(fileNameWithoutExt);
                managed.Remove(disabledCompound);
                managed.Remove($"__DELAYED__{fileNameWithoutExt}");
                managedDisabled.Remove(fileNameWithoutExt);
                managedDisabled.Remove(disabledCompound);

                _allEntries.Remove(entry);
                removedCount++;
            }

            await ManagedRegistryEntry.SaveAllAsync(managed, managedDisabled);
            ApplyFilter();
            StatusText = LocalizationService.Instance["StatusRefreshed"];

            ToastTitle = LocalizationService.Instance["StaleConfigCleanedTitle"];
            ToastMessage = string.Format(CultureInfo.CurrentUICulture, LocalizationService.Instance["StaleConfigCleanedBody"], removedCount);
            IsToastVisible = true;
        }
        catch (Exception ex)
        {
            ShowThemedMessageBox($"{LocalizationService.Instance["StaleConfigTitle"]} error: {ex.Message}",
                LocalizationService.Instance["Error"], MessageBoxButton.OK, MessageBoxImage.Error);
        }
        finally
        {
            IsLoading = false;
        }
    }

    [RelayCommand]
    private async Task UnblockEntryAsync(StartupEntry? entry)
    {
        if (entry == null) return;

        var result = ShowThemedMessageBox(
            string.Format(CultureInfo.CurrentUICulture, LocalizationService.Instance["ConfirmUnblockMsg"], entry.FileName),
            LocalizationService.Instance["ConfirmUnblock"],
            MessageBoxButton.YesNo,
            MessageBoxImage.Question);

        if (result != MessageBoxResult.Yes) return;

        try
        {
            StatusText = string.Format(CultureInfo.CurrentUICulture, LocalizationService.Instance["StatusUnblocking"], entry.FileName);
            var (success, registryError, isAlreadyRestored) = await _startupService.UnblockEntryAsync(entry);
            entry.NotifyStatusRefresh(); // force TaskStatus + ShadowStatus refresh to unblock Wip-locks
            if (success)
            {
                bool goToSuspicious = entry.StatusColor == ColorState.Red || entry.StatusColor == ColorState.Orange;

                if (entry.IsLogonSchedulerTask || entry.IsClassicTask)
                {
                    entry.IsTaskShadowed = false;
                }
                else
                {
                    if (!goToSuspicious)
                    {
                        entry.StatusColor = ColorState.Green;
                    }
                    entry.IsEnabled = true;
                    
                    // При ручном разжимании сбрасываем метрики Defender, чтобы предотвратить рецидив
                    entry.DefenderThreatType = null;
                    entry.DefenderThreatName = null;
                    entry.DefenderLastActionResult = null;
                    entry.QuarantineContentHash = null;
                }

                ApplyFilter();
                
                if (goToSuspicious && SelectedTabIndex != 0)
                {
                    SelectedTabIndex = 0;
                }
                else if (!goToSuspicious && SelectedTabIndex != 1)
                {
                    SelectedTabIndex = 1;
                }

                ToastTitle = LocalizationService.Instance["ToastUnblockedTitle"];
                ToastMessage = entry.FileName;
                IsToastVisible = true;

                string successMessage = isAlreadyRestored 
                    ? LocalizationService.Instance["AlreadyRestored"] 
                    : LocalizationService.Instance["StatusUnblocked"];
                    
                StatusText = string.Format(CultureInfo.CurrentUICulture, 
                    successMessage, 
                    entry.FileName);
            }
            else
            {
                StatusText = !string.IsNullOrEmpty(registryError) 
                    ? registryError 
                    : string.Format(CultureInfo.CurrentUICulture, LocalizationService.Instance["ErrorUnblock"], entry.FileName);
            }
        }
        catch (Exception ex)
        {
            StatusText = string.Format(CultureInfo.CurrentUICulture, LocalizationService.Instance["ErrorUnblock"], ex.Message);
        }
    }

    [RelayCommand]
    private async Task UnblockEntryByIdAsync(string? filePath)
    {
        var entry = _allEntries.FirstOrDefault(e => string.Equals(e.FilePath, filePath, StringComparison.OrdinalIgnoreCase)) 
                    ?? FilteredEntries.FirstOrDefault(e => string.Equals(e.FilePath, filePath, StringComparison.OrdinalIgnoreCase));

        if (entry == null) return;

        await UnblockEntryAsync(entry);
    }

    [RelayCommand]
    private async Task AddToBlacklistAsync(BlacklistRule? rule)
    {
        if (rule == null)
        {
            return;
        }

        if (string.IsNullOrWhiteSpace(rule.Id) || string.IsNullOrWhiteSpace(rule.Name))
        {
            ShowThemedMessageBox(LocalizationService.Instance["BlacklistEmpty"], LocalizationService.Instance["Error"], MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        // Default action when none is specified
        if (string.IsNullOrWhiteSpace(rule.Action))
        {
            rule.Action = "block";
        }

        var success = await _blacklistService.AddRuleAsync(rule);
        if (success)
        {
            StatusText = LocalizationService.Instance["StatusBlacklistAdded"];
            
            ToastTitle = LocalizationService.Instance["ToastBlacklistAddedTitle"];
            ToastMessage = rule.Name;
            IsToastVisible = true;
            
            var blacklist = await _blacklistService.LoadRulesAsync();
            await _blacklistService.ApplyBlacklistAsync(_allEntries);
            
            // If a rule with this ID already existed (e.g. disabled), auto-enable it
            var existingRule = blacklist.FirstOrDefault(r => r.Id == rule.Id);
            if (existingRule is { IsEnabled: false })
            {
                await _blacklistService.EnableRuleAsync(existingRule.Id);
            }
            
            _statsRefreshCts?.Cancel();
            _statsRefreshCts?.Dispose();
            _statsRefreshCts = new System.Threading.CancellationTokenSource();
            await RefreshStatsFromBlacklistAsync(_statsRefreshCts.Token);
            ApplyFilter();
        }
        else
        {
            ShowThemedMessageBox(LocalizationService.Instance["StatusBlacklistFailed"], LocalizationService.Instance["Error"], MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    [RelayCommand]
    private async Task RemoveFromBlacklistAsync(string? ruleId)
    {
        var targetId = ruleId ?? SelectedBlacklistId;
        if (string.IsNullOrWhiteSpace(targetId))
        {
            return;
        }

        var success = await _blacklistService.RemoveRuleAsync(targetId);
        if (success)
        {
            StatusText = LocalizationService.Instance["StatusBlacklistRemoved"];
            
            ToastTitle = LocalizationService.Instance["ToastBlacklistRemovedTitle"];
            ToastMessage = "ПО очищено. Нажмите обновить для сброса статусов.";
            IsToastVisible = true;
            
            await _blacklistService.ApplyBlacklistAsync(_allEntries);
            _statsRefreshCts?.Cancel();
            _statsRefreshCts?.Dispose();
            _statsRefreshCts = new System.Threading.CancellationTokenSource();
            await RefreshStatsFromBlacklistAsync(_statsRefreshCts.Token).ConfigureAwait(false);
            await Application.Current.Dispatcher.InvokeAsync(() => ApplyFilter());
        }
        else
        {
            ShowThemedMessageBox(LocalizationService.Instance["StatusBlacklistFailed"], LocalizationService.Instance["Error"], MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    [RelayCommand]
    private async Task AddRuleAsync()
    {
        if (string.IsNullOrWhiteSpace(ManualRuleId))
        {
            ShowThemedMessageBox(LocalizationService.Instance["BlacklistEmpty"], LocalizationService.Instance["Error"], MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        if (string.IsNullOrWhiteSpace(ManualRuleName))
        {
            ManualRuleName = ManualRuleId;
        }

        var rule = new BlacklistRule
        {
            Id = ManualRuleId.Trim(),
            Name = ManualRuleName.Trim(),
            Action = ManualRuleAction,
            Valid = ManualRuleValid.HasValue ? ManualRuleValid.Value : (bool?)null,
            Reason = string.IsNullOrWhiteSpace(ManualRuleReason) ? null : ManualRuleReason.Trim(),
            Notce = string.IsNullOrWhiteSpace(ManualRuleNotce) ? null : ManualRuleNotce.Trim(),
            Publisher = string.IsNullOrWhiteSpace(ManualRulePublisher) ? null : ManualRulePublisher.Trim(),
            Category = SelectedRuleCategory,
            IsEnabled = true
        };

        var success = await _blacklistService.AddRuleAsync(rule);
        if (success)
        {
            StatusText = LocalizationService.Instance["StatusBlacklistAdded"];
            
            ToastTitle = LocalizationService.Instance["ToastRuleAddedTitle"];
            ToastMessage = rule.Name;
            IsToastVisible = true;
            
            // Clear form
            ManualRuleId = string.Empty;
            ManualRuleName = string.Empty;
            ManualRuleReason = string.Empty;
            ManualRuleNotce = string.Empty;
            ManualRulePublisher = string.Empty;
            ManualRuleAction = "block";
            ManualRuleValid = false;
            
            var blacklist = await _blacklistService.LoadRulesAsync();
            await _blacklistService.ApplyBlacklistAsync(_allEntries);
            
            _statsRefreshCts?.Cancel();
            _statsRefreshCts?.Dispose();
            _statsRefreshCts = new System.Threading.CancellationTokenSource();
            await RefreshStatsFromBlacklistAsync(_statsRefreshCts.Token);
            ApplyFilter();
        }
        else
        {
            ShowThemedMessageBox(LocalizationService.Instance["StatusBlacklistFailed"], LocalizationService.Instance["Error"], MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    [RelayCommand]
    private async Task LoadBootTimeAsync()
    {
        try
        {
            if (IsConnected)
            {
                var remoteService = new RemoteStartupService();
                if (await remoteService.IsAvailableAsync())
                {
                    await ApplyBootTimeScheduleFromServiceAsync(remoteService);
                    return;
                }
            }

            // Fallback to local
            var bootTime = await _startupService.GetLastBootTimeAsync();
            if (bootTime.HasValue)
            {
                ApplyBootTimeSchedule();
            }
            else
            {
                StatusText = LocalizationService.Instance["StatusBootNoSchedule"];
            }
        }
        catch (Exception ex)
        {
            StatusText = string.Format(CultureInfo.CurrentUICulture, LocalizationService.Instance["StatusBootError"], ex.Message);
        }
    }


    private void OnCpuTimerTick(object? state)
    {
        if (_cpuTimerSuspended)
        {
            return;
        }

        try
        {
            var servicePid = ServicePid;
            var pids = servicePid.HasValue && servicePid.Value > 0 && servicePid.Value != _uiPid
                ? new[] { _uiPid, servicePid.Value }
                : new[] { _uiPid };
            var (total, external) = CpuUsageHelper.GetCpuUsagePairForPids(pids);
            var format = LocalizationService.Instance.CurrentCpuUsageFormat;
            var text = string.Format(CultureInfo.CurrentUICulture, format, total, external);

            Application.Current?.Dispatcher?.Invoke(() =>
            {
                CurrentCpuUsageText = text;
                CpuUsagePercentText = $"{total:F1}%";
                CpuUsageDetailText = string.Format(CultureInfo.CurrentUICulture, LocalizationService.Instance["CpuExternalFormat"], external.ToString("F1"));
            });
        }
        catch
        {
            // Timer callback must not throw
        }
    }

    private void RefreshStatsHandler()
    {
        RefreshStats();
    }

    private void RefreshStatsCallback()
    {
        RefreshStats();
    }

    public partial record SelectOption(string Display, string Code);

}
