/*
 * Keeps the main view model's entry list sorted and rebuilds the localized language and theme
 * pickers. It can follow the Windows light or dark setting by polling the registry. It pauses and
 * resumes its timers, the task manager and the background loads, and forwards AI, auto-guard,
 * zone-scan and remote-notification settings and tests to the service through the pipe client. The
 * entry list is shared state: it is read and replaced only as a whole under `_entriesLock`.
 * Background loads share one cancellation source that is cancelled and replaced, never reused.
 * Suspend records whether the task manager was active, and resume reads that record, so the two
 * calls work as a pair.
 */
using System.Collections.Concurrent;
using System.Media;
using System.Text.Json;
using System.Threading;
using System.Windows;
using System.Windows.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using StartupMonitor.Shared;
using StartupMonitor.Shared.Diagnostics;
using StartupMonitor.Shared.Models;
using StartupMonitor.UI.Services;
using StartupMonitor.UI.Views;

namespace StartupMonitor.UI.ViewModels;

public partial class MainViewModel : ObservableObject, IDisposable
{
    #region Сортировка и списки выбора

    /// <summary>
    /// Column key read by the switch in ApplySort; a key the switch does not know keeps the current
    /// order. The direction flag applies to every column.
    /// </summary>
    private string _sortColumn = "name";
    private bool _sortAscending = true;

    /// <summary>
    /// Takes a snapshot under the lock and sorts it outside the lock, which keeps the lock short.
    /// It then swaps in a new list under the lock, so anyone holding the old list reference still
    /// sees the old order.
    /// </summary>
    private void ApplySort()
    {
        using var _prof = ExecutionProfiler.Measure("UI.Main.ApplySort");
        StartupEntry[] snapshot;
        lock (_entriesLock) { snapshot = _allEntries.ToArray(); }

        // For publisher, blank publishers sort last in both directions, because false orders
        // before true; for example "B", "", "a" gives "a", "B", "" ascending and "B", "a", ""
        // descending. The impact, status, rating and zone columns break ties by name ascending in
        // both directions. Date has no tie-break, but LINQ ordering is stable, so equal dates keep
        // their snapshot order.
        var sorted = _sortColumn switch
        {
            "name" => _sortAscending
                ? snapshot.OrderBy(e => e.Name, StringComparer.OrdinalIgnoreCase).ToList()
                : snapshot.OrderByDescending(e => e.Name, StringComparer.OrdinalIgnoreCase).ToList(),
            "date" => _sortAscending
                ? snapshot.OrderBy(e => e.DetectedAt).ToList()
                : snapshot.OrderByDescending(e => e.DetectedAt).ToList(),
            "publisher" => _sortAscending
                ? snapshot.OrderBy(e => string.IsNullOrWhiteSpace(e.Publisher)).ThenBy(e => e.Publisher, StringComparer.OrdinalIgnoreCase).ThenBy(e => e.Name, StringComparer.OrdinalIgnoreCase).ToList()
                : snapshot.OrderBy(e => string.IsNullOrWhiteSpace(e.Publisher)).ThenByDescending(e => e.Publisher, StringComparer.OrdinalIgnoreCase).ThenBy(e => e.Name, StringComparer.OrdinalIgnoreCase).ToList(),
            "impact" => _sortAscending
                ? snapshot.OrderBy(e => ImpactSeverity(e.Location)).ThenBy(e => e.Name, StringComparer.OrdinalIgnoreCase).ToList()
                : snapshot.OrderByDescending(e => ImpactSeverity(e.Location)).ThenBy(e => e.Name, StringComparer.OrdinalIgnoreCase).ToList(),
            "status" => _sortAscending
                ? snapshot.OrderBy(e => e.Status).ThenBy(e => e.Name, StringComparer.OrdinalIgnoreCase).ToList()
                : snapshot.OrderByDescending(e => e.Status).ThenBy(e => e.Name, StringComparer.OrdinalIgnoreCase).ToList(),
            "rating" => _sortAscending
                ? snapshot.OrderBy(e => e.AiRating).ThenBy(e => e.Name, StringComparer.OrdinalIgnoreCase).ToList()
                : snapshot.OrderByDescending(e => e.AiRating).ThenBy(e => e.Name, StringComparer.OrdinalIgnoreCase).ToList(),
            "kaspersky" => _sortAscending
                ? snapshot.OrderBy(e => CirclSeverity(e.KasperskyZone)).ThenBy(e => e.Name, StringComparer.OrdinalIgnoreCase).ToList()
                : snapshot.OrderByDescending(e => CirclSeverity(e.KasperskyZone)).ThenBy(e => e.Name, StringComparer.OrdinalIgnoreCase).ToList(),
            _ => snapshot.ToList()
        };

        lock (_entriesLock) { _allEntries = sorted; }

    }

    /// <summary>
    /// The stored codes ("ru", "en", "dark", "light", "system") are the values the settings use;
    /// the display text is read from LocalizationService at the moment of the call.
    /// </summary>
    private void InitOptions()
    {
        LanguageOptions.Add(new SelectOption(LocalizationService.Instance.LangRussian, "ru"));
        LanguageOptions.Add(new SelectOption(LocalizationService.Instance.LangEnglish, "en"));

        ThemeOptions.Add(new SelectOption(LocalizationService.Instance.ThemeDark, "dark"));
        ThemeOptions.Add(new SelectOption(LocalizationService.Instance.ThemeLight, "light"));
        ThemeOptions.Add(new SelectOption(LocalizationService.Instance.ThemeSystem, "system"));
    }

    /// <summary>
    /// Rebuilds the option lists after a language change. Clearing a bound list can reset its
    /// selection, so the codes are captured first and assigned back afterwards. If a code was null,
    /// "ru" or "dark" is used. The `_isRestoring` flag stays set from before the clear until after
    /// the button texts and service status are refreshed.
    /// </summary>
    public void RefreshLocalizedOptions()
    {
        _isRestoring = true;

        // Запоминаем текущие коды
        var langCode = SelectedLanguageCode ?? "ru";
        var themeCode = SelectedThemeCode ?? "dark";

        // Перезаполняем с новыми локализованными именами (langCode/themeCode не меняются)
        LanguageOptions.Clear();
        LanguageOptions.Add(new SelectOption(LocalizationService.Instance.LangRussian, "ru"));
        LanguageOptions.Add(new SelectOption(LocalizationService.Instance.LangEnglish, "en"));

        ThemeOptions.Clear();
        ThemeOptions.Add(new SelectOption(LocalizationService.Instance.ThemeDark, "dark"));
        ThemeOptions.Add(new SelectOption(LocalizationService.Instance.ThemeLight, "light"));
        ThemeOptions.Add(new SelectOption(LocalizationService.Instance.ThemeSystem, "system"));

        // Восстанавливаем выбранные значения
        SelectedLanguageCode = langCode;
        SelectedThemeCode = themeCode;

        // Raised so bindings re-read these lists, which can return differently localized text.
        OnPropertyChanged(nameof(MatchTypes));
        OnPropertyChanged(nameof(Actions));
        
        // The button text follows the current pause state, so it stays correct after a language
        // switch.
        if (IsMonitoringPaused)
        {
            PauseMonitoringButtonText = LocalizationService.Instance["BtnResumeMonitoring"];
            PauseMonitoringButtonTooltip = LocalizationService.Instance["TooltipResumeMonitoring"];
        }
        else
        {
            PauseMonitoringButtonText = LocalizationService.Instance["BtnPauseMonitoring"];
            PauseMonitoringButtonTooltip = LocalizationService.Instance["TooltipPauseMonitoring"];
        }

        UpdateServiceStatusText();

        _isRestoring = false;
    }
    #endregion

    #region Темы и таймеры

    /// <summary>
    /// Read under HKEY_CURRENT_USER.
    /// </summary>
    private const string RegistryThemePath          = @"Software\Microsoft\Windows\CurrentVersion\Themes\Personalize";
    private System.Threading.Timer? _themePollTimer;

    /// <summary>
    /// AppsUseLightTheme is a DWORD, and 1 means light. A missing key, a value that is not an int,
    /// or any exception gives false, which means dark.
    /// </summary>
    private static bool IsWindowsThemeLight()
    {
        try
        {
            using var key = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(RegistryThemePath);
            if (key?.GetValue("AppsUseLightTheme") is int v)
                return v == 1;
        }
        catch { /* ignore */ }

        return false;
    }

    private void ApplySystemTheme()
    {
        var isLight = IsWindowsThemeLight();
        var appTheme = isLight ? Wpf.Ui.Appearance.ApplicationTheme.Light : Wpf.Ui.Appearance.ApplicationTheme.Dark;

        ThemeService.ApplyTheme(appTheme, false);
    }

    /// <summary>
    /// Stops any earlier timer first, so only one poller exists. The first tick comes after 2 s and
    /// then every 2 s on a thread-pool thread. Invoke runs ApplySystemTheme on the UI thread and
    /// blocks the tick until it finishes. The theme is applied on every tick, whether or not it
    /// changed.
    /// </summary>
    private void StartSystemThemeWatcher()
    {
        StopSystemThemeWatcher();

        _themePollTimer = new System.Threading.Timer(_ =>
        {
            Application.Current.Dispatcher.Invoke(ApplySystemTheme);
        }, null, TimeSpan.FromSeconds(2), TimeSpan.FromSeconds(2));
    }

    private void StopSystemThemeWatcher()
    {
        _themePollTimer?.Dispose();
        _themePollTimer = null;
    }

    #endregion

    #region Dispose

    /// <summary>
    /// Unsubscribes the events before disposing anything, so no handler runs against half-disposed
    /// state. The background token is cancelled before its source is disposed, so loads that are
    /// still running see the cancellation.
    /// </summary>
    public void Dispose()
    {
        AppIconService.IconLoaded -= OnIconLoaded;
        _pipeClient.Connected -= OnPipeClientConnected;
        _pipeClient.EventsReceived -= OnPipeClientEventsReceived;
        _pipeClient.Disconnected -= OnPipeClientDisconnected;

        StopSystemThemeWatcher();

        _networkAlertPollerTimer?.Dispose();
        _networkAlertPollerTimer = null;
        _pollingTimer?.Dispose();
        _cpuUsageTimer?.Dispose();
        _logWatchTimer?.Dispose();
        _searchDebounceTimer?.Dispose();
        _backgroundCts?.Cancel();
        _backgroundCts?.Dispose();
        TaskManager?.Dispose();
        _pipeClient?.Dispose();
    }

    /// <summary>
    /// Change with Infinite stops a timer without disposing it, so ResumeCpuTimer can restart it.
    /// This also stops the polling and theme timers, not just the CPU timer. A Change on a disposed
    /// timer throws ObjectDisposedException, which is swallowed here.
    /// </summary>
    public void SuspendCpuTimer()
    {
        _cpuTimerSuspended = true;
        try { _cpuUsageTimer?.Change(Timeout.Infinite, Timeout.Infinite); } catch { /* ignored */ }
        try { _pollingTimer?.Change(Timeout.Infinite, Timeout.Infinite); } catch { /* ignored */ }
        try { _themePollTimer?.Change(Timeout.Infinite, Timeout.Infinite); } catch { /* ignored */ }
    }

    /// <summary>
    /// The CPU timer restarts after 1 s. Polling restarts at once and then every 5 s, but only when
    /// monitoring is not paused. The theme timer restarts only if one exists, which happens only
    /// while the system-theme watcher is running.
    /// </summary>
    public void ResumeCpuTimer()
    {
        _cpuTimerSuspended = false;
        try { _cpuUsageTimer?.Change(TimeSpan.FromSeconds(1), TimeSpan.FromSeconds(1)); } catch { /* ignored */ }
        if (!IsMonitoringPaused)
        {
            try { _pollingTimer?.Change(TimeSpan.Zero, TimeSpan.FromSeconds(5)); } catch { /* ignored */ }
        }
        if (_themePollTimer != null)
        {
            try { _themePollTimer.Change(TimeSpan.Zero, TimeSpan.FromSeconds(2)); } catch { /* ignored */ }
        }
    }

    public bool IsCpuTimerSuspended => _cpuTimerSuspended;
    /// <summary>
    /// CompareExchange with 0 and 0 reads the flag atomically without changing it.
    /// </summary>
    public bool IsAllBackgroundSuspended => System.Threading.Interlocked.CompareExchange(ref _allBackgroundSuspended, 0, 0) == 1;

    /// <summary>
    /// Exchange returns the previous value, so a second call while already suspended returns early.
    /// That early return keeps `_taskManagerWasActive` from being overwritten with the
    /// already-deactivated state.
    /// </summary>
    public void SuspendAllBackgroundActivity()
    {
        if (System.Threading.Interlocked.Exchange(ref _allBackgroundSuspended, 1) == 1) return;

        try { _pollingTimer?.Change(Timeout.Infinite, Timeout.Infinite); } catch { /* ignored */ }
        try { _themePollTimer?.Change(Timeout.Infinite, Timeout.Infinite); } catch { /* ignored */ }
        try { _logWatchTimer?.Change(Timeout.Infinite, Timeout.Infinite); } catch { /* ignored */ }

        _cpuTimerSuspended = true;
        try { _cpuUsageTimer?.Change(Timeout.Infinite, Timeout.Infinite); } catch { /* ignored */ }

        try { _backgroundCts?.Cancel(); } catch { /* ignored */ }
        // The state is saved before deactivation so that resume reactivates the task manager only
        // if it was running. DeactivateAsync is not awaited.
        _taskManagerWasActive = TaskManager.IsActive;
        TaskManager.DeactivateAsync();
    }

    public void ResumeAllBackgroundActivity()
    {
        // Resume without an earlier suspend finds 0 and does nothing.
        if (System.Threading.Interlocked.Exchange(ref _allBackgroundSuspended, 0) == 0) return;

        if (!IsMonitoringPaused)
        {
            try { _pollingTimer?.Change(TimeSpan.Zero, TimeSpan.FromSeconds(5)); } catch { /* ignored */ }
        }
        if (_themePollTimer != null)
        {
            try { _themePollTimer.Change(TimeSpan.Zero, TimeSpan.FromSeconds(2)); } catch { /* ignored */ }
        }
        if (_logWatchTimer != null)
        {
            try { _logWatchTimer.Change(TimeSpan.FromSeconds(3), TimeSpan.FromSeconds(3)); } catch { /* ignored */ }
        }
        try
        {
            // Restarts the network alert poller at a 2 s period, or creates it if none exists.
            // Exceptions are swallowed like the other timer changes.
            if (_networkAlertPollerTimer != null)
                _networkAlertPollerTimer.Change(TimeSpan.FromSeconds(2), TimeSpan.FromSeconds(2));
            else
                StartNetworkAlertPoller();
        }
        catch { /* ignored */ }
        // Возобновляем CPU таймер ПЕРЕД TaskManager и данными.
        _cpuTimerSuspended = false;
        try { _cpuUsageTimer?.Change(TimeSpan.FromSeconds(1), TimeSpan.FromSeconds(1)); } catch { /* ignored */ }
        if (_taskManagerWasActive) { _taskManagerWasActive = false; TaskManager.ActivateAsync(); }

        // The old source was cancelled during suspend and cannot be reset, so a fresh one gives
        // the reloads a live token.
        _backgroundCts?.Dispose();
        _backgroundCts = new CancellationTokenSource();
        List<StartupEntry> snapshot;
        // The copy is taken under the lock, so the loaders iterate a list that ApplySort cannot
        // swap out under them. Ratings and hash data reload only when entries exist;
        // LoadDataIfChanged runs in every case.
        lock (_entriesLock) { snapshot = _allEntries.ToList(); }
        if (snapshot.Count > 0)
        {
            _ = LoadRatingsAsync(snapshot, _backgroundCts.Token);
            _ = LoadHashDataAsync(snapshot, _backgroundCts.Token);
        }
        LoadDataIfChanged();
    }

    /// <summary>
    /// The direction depends on the local key. If it is blank, the config is pulled from the
    /// service; otherwise the local key, URL and model are pushed. On a pull, a blank URL or model
    /// from the service keeps the current local value, yet all three are saved. The log records
    /// only the key length. Errors are logged and not rethrown.
    /// </summary>
    private async Task SyncAiConfigAsync()
    {
        try
        {
            // Try to load AI config from service if local key is empty
            if (string.IsNullOrWhiteSpace(AiApiKey))
            {
                var config = await _pipeClient.GetAiConfigAsync();
                if (config != null && !string.IsNullOrWhiteSpace(config.ApiKey))
                {
                    AiApiKey = config.ApiKey;
                    if (!string.IsNullOrWhiteSpace(config.ApiUrl))
                        AiApiUrl = config.ApiUrl;
                    if (!string.IsNullOrWhiteSpace(config.Model))
                        AiModel = config.Model;

                    SaveSetting("aiApiKey", AiApiKey);
                    SaveSetting("aiApiUrl", AiApiUrl);
                    SaveSetting("aiModel", AiModel);

                    App.Log($"MainViewModel.SyncAiConfigAsync: AI-ключ успешно получен из службы ({AiApiKey.Length} симв.)");

                    // Trigger background rating load if AI is enabled now
                    if (AiEnabled && _allEntries.Count > 0)
                    {
                        // Requests cancellation of loads started with the previous token before
                        // starting a rating load with a new one.
                        _backgroundCts?.Cancel();
                        _backgroundCts = new CancellationTokenSource();
                        _ = LoadRatingsAsync(_allEntries, _backgroundCts.Token);
                    }
                }
            }
            else
            {
                // Send our key to the service
                await _pipeClient.SetAiConfigAsync(AiApiKey, AiApiUrl, AiModel);
            }
        }
        catch (Exception ex)
        {
            App.Log($"MainViewModel.SyncAiConfigAsync: ошибка синхронизации: {ex.Message}");
        }
    }

    #endregion

    #region AI-клиент

    /// <summary>
    /// The IsAiTesting check drops clicks while a test is running. The finally block clears the
    /// flag even when the call throws, and in that case the exception message becomes the status
    /// text.
    /// </summary>
    [RelayCommand]
    private async Task TestAiConnectionAsync()
    {
        if (IsAiTesting)
            return;

        IsAiTesting = true;
        AiTestStatusMessage = LocalizationService.Instance.AiTestingStatus;

        try
        {
            var (success, message) = await _pipeClient.TestAiConnectionAsync(AiApiKey, AiApiUrl, AiModel);
            AiTestSuccess = success;
            AiTestStatusMessage = message;
        }
        catch (Exception ex)
        {
            AiTestSuccess = false;
            AiTestStatusMessage = ex.Message;
        }
        finally
        {
            IsAiTesting = false;
        }
    }

    #endregion

    #region Проверка подключения Kaspersky

    /// <summary>
    /// Same pattern as the AI test: the busy flag blocks overlapping runs, and an exception becomes
    /// a failed status carrying its message.
    /// </summary>
    [RelayCommand]
    private async Task TestKasperskyConnectionAsync()
    {
        if (IsKasperskyTesting)
            return;

        IsKasperskyTesting = true;
        KasperskyTestStatusMessage = LocalizationService.Instance.KasperskyTestingStatus;

        try
        {
            var result = await _pipeClient.TestKasperskyConnectionAsync(KasperskyApiKey, KasperskyApiUrl);
            KasperskyTestSuccess = result.Success;
            KasperskyTestStatusMessage = result.Message;
        }
        catch (Exception ex)
        {
            KasperskyTestSuccess = false;
            KasperskyTestStatusMessage = ex.Message;
        }
        finally
        {
            IsKasperskyTesting = false;
        }
    }

    #endregion

    #region Режим авто-защиты

    /// <summary>
    /// The mode string is compared case-insensitively, so any value other than "EnforceBlock" reads
    /// as audit. The setter writes the mode and raises both properties, because each depends on the
    /// other. It then saves the mode and pushes the whole guard config to the service.
    /// </summary>
    public bool IsAutoGuardEnforce
    {
        get => string.Equals(AutoGuardMode, "EnforceBlock", StringComparison.OrdinalIgnoreCase);
        set
        {
            AutoGuardMode = value ? "EnforceBlock" : "AuditOnly";
            OnPropertyChanged(nameof(IsAutoGuardEnforce));
            OnPropertyChanged(nameof(IsAutoGuardAudit));
            SaveSetting("autoGuardMode", AutoGuardMode);
            SyncAutoGuardConfig();
        }
    }

    /// <summary>
    /// This is the exact inverse of IsAutoGuardEnforce. Setting it routes through that setter, so
    /// the save and the sync happen once.
    /// </summary>
    public bool IsAutoGuardAudit
    {
        get => !IsAutoGuardEnforce;
        set => IsAutoGuardEnforce = !value;
    }

    /// <summary>
    /// The call is not awaited, so a failure in sending the config is not observed here.
    /// </summary>
    private void SyncAutoGuardConfig()
    {
        _ = _pipeClient.SetAutoGuardConfigAsync(new AutoGuardConfigPayload(
            AutoGuardMode, GuardBlockTempPath, GuardBlockUnsigned,
            GuardBlockScripts, GuardBlockDangerousCli, GuardBlockNewServices));
    }

    #endregion

    #region Kaspersky OpenTIP сканер

    /// <summary>
    /// The parameter is either an entry or an Id string matched by ordinal equality. Any other
    /// type, or an Id that is not found, leaves the target null and the method returns. The scan
    /// results are copied onto the local entry. The notification is shown only when the service
    /// returns a result.
    /// </summary>
    [RelayCommand]
    public async Task ScanKasperskyEntryAsync(object? param)
    {
        // Accept both full entry objects and raw string IDs
        var target = param as StartupEntry ?? _allEntries.FirstOrDefault(e => e.Id == param as string);
        if (target is null) return;

        try
        {
            var r = await _pipeClient.ScanKasperskyEntryAsync(target.Id);
            if (r != null)
            {
                // Patch the local entry with results
                target.KasperskyZone = r.KasperskyZone;
                target.KasperskyDetection = r.KasperskyDetection;
                target.KasperskyFileStatus = r.KasperskyFileStatus;

                NotificationRequested?.Invoke(
                    LocalizationService.Instance.KasperskyScanCompletedTitle,
                    string.Format(LocalizationService.Instance.KasperskyScanCompletedMsg, target.Name, target.KasperskyZone, target.KasperskyFileStatus),
                    target.Id);
            }
        }
        catch (Exception ex)
        {
            // Any exception from the scan call becomes a failure notification with its message,
            // tied to the entry Id.
            NotificationRequested?.Invoke("Startup Monitor", string.Format(LocalizationService.Instance.KasperskyScanFailedMsg, ex.Message), target.Id);
        }
    }

    #endregion

    #region Удалённые оповещения (Telegram / Discord)

    /// <summary>
    /// Sends every Telegram and Discord setting and every trigger flag in one call, so the service
    /// always gets the full set.
    /// </summary>
    private void SyncRemoteNotifications()
    {
        // Fire-and-forget.
        _ = _pipeClient.SetRemoteNotificationConfigAsync(
            TelegramEnabled, TelegramBotToken, TelegramChatId,
            DiscordWebhookEnabled, DiscordWebhookUrl,
            RemoteNotifyOnNewEntry, RemoteNotifyOnThreat, RemoteNotifyOnBlocked);
    }

    #endregion
}
