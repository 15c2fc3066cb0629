/*
 * Reacts to changes of the view model's observable properties through the generated change hooks.
 * Most hooks save the new value with SaveSetting, and settings the background service also uses
 * are sent over the pipe client without awaiting the call. Hooks that change several related
 * values always send the whole group, taking the other values from the current properties, so the
 * service gets a complete set. Other hooks drive the UI: pausing swaps the button look and stops
 * the polling timer, search text restarts a debounce timer that reapplies the filter, and the
 * theme choice starts or stops a system theme watcher.
 */
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using StartupMonitor.UI.Services;
using StartupMonitor.Shared.Models;
using Wpf.Ui.Appearance;
using Wpf.Ui.Controls;

namespace StartupMonitor.UI.ViewModels;

public partial class MainViewModel : ObservableObject, IDisposable
{
    [ObservableProperty] private bool _isDataLoaded;

    [ObservableProperty]
    private bool _isSnapshotComparisonActive;

    [ObservableProperty]
    private string? _activeSnapshotName;

    [ObservableProperty]
    private string? _activeSnapshotComparisonText;

    [ObservableProperty]
    private int _savedSnapshotsCount;
    [ObservableProperty]
    private StartupMonitor.Shared.Models.BootTime.BootTimeReport? _bootTimeReport;
    [ObservableProperty]
    private bool _isBootTimeLoading;

    /// <summary>
    /// A connection change only refreshes the status text and saves nothing.
    /// </summary>
    partial void OnIsConnectedChanged(bool value)
    {
        UpdateServiceStatusText();
    }

    /// <summary>
    /// A true value means monitoring is paused. Change(Infinite, Infinite) suspends the polling
    /// timer without disposing it, so resuming can reuse it. The null-conditional call skips the
    /// step when no timer has been created.
    /// </summary>
    partial void OnIsMonitoringPausedChanged(bool value)
    {
        if (value)
        {
            // While paused, the button offers resume: its localized text and tooltip swap and the
            // Primary appearance makes it stand out.
            PauseMonitoringButtonText = LocalizationService.Instance["BtnResumeMonitoring"];
            PauseMonitoringButtonTooltip = LocalizationService.Instance["TooltipResumeMonitoring"];
            PauseMonitoringButtonAppearance = ControlAppearance.Primary;
            PauseMonitoringButtonIcon = "Play24";

            // Stop UI polling while monitoring is paused on the service side to save CPU/Memory
            _pollingTimer?.Change(Timeout.Infinite, Timeout.Infinite);
        }
        else
        {
            PauseMonitoringButtonText = LocalizationService.Instance["BtnPauseMonitoring"];
            PauseMonitoringButtonTooltip = LocalizationService.Instance["TooltipPauseMonitoring"];
            PauseMonitoringButtonAppearance = ControlAppearance.Secondary;
            PauseMonitoringButtonIcon = "Pause24";

            // Resume UI polling
            _pollingTimer?.Change(TimeSpan.Zero, TimeSpan.FromSeconds(5));
        }

        // Runs in both branches. The cast to App gives null when the current application is not
        // App, and then the tray update is skipped.
        UpdateServiceStatusText();
        (System.Windows.Application.Current as App)?.UpdateTrayMonitoringState(value);
    }

    partial void OnSearchTextChanged(string value)
    {
        // Debounced filtering — wait for user to stop typing before filtering
        _searchDebounceTimer?.Dispose();
        // Each keystroke disposes the pending timer and makes a new one with a 250 ms due time and
        // an Infinite period, so it fires once. For example, typing "abc" with gaps under 250 ms
        // runs ApplyFilter once, 250 ms after the "c".
        _searchDebounceTimer = new System.Threading.Timer(_ =>
        {
            // The timer callback runs on a thread-pool thread, so the filter is marshalled to the
            // UI thread through the dispatcher.
            System.Windows.Application.Current?.Dispatcher?.Invoke(() => ApplyFilter());
        }, null, 250, Timeout.Infinite);
    }

    partial void OnSelectedThemeCodeChanged(string value)
    {
        // Unlike the other hooks here, theme changes are ignored while _isRestoring is set, so
        // nothing is saved and no theme is switched then.
        if (_isRestoring) return;
        SaveSetting("theme", value);

        // "system" follows the OS theme now, and the watcher tracks its later changes. Any other
        // code except "light" falls through to Dark.
        if (value == "system")
        {
            ApplySystemTheme();
            StartSystemThemeWatcher();
        }
        else
        {
            StopSystemThemeWatcher();
            ThemeService.ApplyTheme(
                value == "light" ? ApplicationTheme.Light : ApplicationTheme.Dark);
        }
    }

    /// <summary>
    /// Order matters: the language switches before RefreshLocalizedOptions, so the rebuilt option
    /// labels use the new language.
    /// </summary>
    partial void OnSelectedLanguageCodeChanged(string value)
    {
        SaveSetting("language", value);
        LocalizationService.Instance.ChangeLanguage(value);
        RefreshLocalizedOptions();
        // The task is discarded, so a failure in sending it is not observed here.
        _ = _pipeClient.SetLanguageAsync(value);
    }

    partial void OnNotifyOnNewEntryChanged(bool value)
    {
        SaveSetting("notifyOnNewEntry", value);
    }

    partial void OnMinimizeToTrayChanged(bool value)
    {
        SaveSetting("minimizeToTray", value);
    }

    partial void OnStartWithWindowsChanged(bool value)
    {
        SaveSetting("startWithWindows", value);
        // The value is saved first and then applied to the autostart registration.
        AutostartService.SetEnabled(value);
    }

    partial void OnStrictModeChanged(bool value)
    {
        SaveSetting("strictMode", value);
        _ = _pipeClient.SetStrictModeAsync(value);
    }

    partial void OnCpuThrottleEnabledChanged(bool value)
    {
        SaveSetting("cpuThrottleEnabled", value);
        // Enabled and threshold always travel together. For example, setting the threshold to 80
        // while throttling is off sends (false, 80).
        _ = _pipeClient.SetCpuThrottleAsync(value, CpuThrottleThreshold);
    }

    partial void OnCpuThrottleThresholdChanged(int value)
    {
        SaveSetting("cpuThrottleThreshold", value);
        _ = _pipeClient.SetCpuThrottleAsync(CpuThrottleEnabled, value);
    }

    partial void OnAutoBlockOnRemoveChanged(bool value)
    {
        SaveSetting("autoBlockOnRemove", value);
    }

    partial void OnKillOnDisableChanged(bool value)
    {
        SaveSetting("killOnDisable", value);
        _ = _pipeClient.SetKillOnDisableAsync(value);
    }

    partial void OnSilentModeChanged(bool value)
    {
        SaveSetting("silentMode", value);
    }

    partial void OnAiEnabledChanged(bool value)
    {
        SaveSetting("aiEnabled", value);
    }

    partial void OnAiApiKeyChanged(string value)
    {
        SaveSetting("aiApiKey", value);
        // The key is sent together with the current URL and model as one AI configuration.
        _ = _pipeClient.SetAiConfigAsync(value, AiApiUrl, AiModel);

        // Re-analyze all entries when API key changes
        if (!string.IsNullOrWhiteSpace(value) && AiEnabled)
        {
            // Cancelling the previous token stops any rating run still going before a new token
            // replaces it. The new LoadRatingsAsync call is not awaited.
            _backgroundCts?.Cancel();
            _backgroundCts = new System.Threading.CancellationTokenSource();
            LoadRatingsAsync(_allEntries, _backgroundCts.Token);
        }
    }

    partial void OnAiApiUrlChanged(string value)
    {
        SaveSetting("aiApiUrl", value);
        _ = _pipeClient.SetAiConfigAsync(AiApiKey, value, AiModel);
    }

    partial void OnAiModelChanged(string value)
    {
        SaveSetting("aiModel", value);
        _ = _pipeClient.SetAiConfigAsync(AiApiKey, AiApiUrl, value);
    }

    partial void OnAiAutonomousNetworkDecisionsEnabledChanged(bool value)
    {
        SaveSetting("aiAutonomousNetworkDecisionsEnabled", value);
        // The enabled flag and the decision mode are sent as a pair, so changing either one
        // resends both.
        _ = _pipeClient.SetAiAutonomousDecisionsAsync(value, AiAutonomousDecisionMode);
    }

    partial void OnAiAutonomousDecisionModeChanged(string value)
    {
        SaveSetting("aiAutonomousDecisionMode", value);
        _ = _pipeClient.SetAiAutonomousDecisionsAsync(AiAutonomousNetworkDecisionsEnabled, value);
    }

    partial void OnKasperskyEnabledChanged(bool value)
    {
        SaveSetting("kasperskyEnabled", value);
        // Enabled, key and URL form one scanner configuration, and each of these three hooks sends
        // all three.
        _ = _pipeClient.SetKasperskyConfigAsync(value, KasperskyApiKey, KasperskyApiUrl);
    }

    partial void OnKasperskyApiKeyChanged(string value)
    {
        SaveSetting("kasperskyApiKey", value);
        _ = _pipeClient.SetKasperskyConfigAsync(KasperskyEnabled, value, KasperskyApiUrl);
    }

    partial void OnKasperskyApiUrlChanged(string value)
    {
        SaveSetting("kasperskyApiUrl", value);
        _ = _pipeClient.SetKasperskyConfigAsync(KasperskyEnabled, KasperskyApiKey, value);
    }

    /// <summary>
    /// Each guard toggle is saved on its own. SyncAutoGuardConfig then sends the guard settings to
    /// the service.
    /// </summary>
    partial void OnGuardBlockDangerousCliChanged(bool value) { SaveSetting("guardBlockDangerousCli", value); SyncAutoGuardConfig(); }

    partial void OnGuardBlockTempPathChanged(bool value) { SaveSetting("guardBlockTempPath", value); SyncAutoGuardConfig(); }

    partial void OnGuardBlockScriptsChanged(bool value) { SaveSetting("guardBlockScripts", value); SyncAutoGuardConfig(); }

    partial void OnGuardBlockUnsignedChanged(bool value) { SaveSetting("guardBlockUnsigned", value); SyncAutoGuardConfig(); }

    partial void OnGuardBlockNewServicesChanged(bool value) { SaveSetting("guardBlockNewServices", value); SyncAutoGuardConfig(); }

    /// <summary>
    /// Every remote notification field is saved on its own and then resynced as a group through
    /// SyncRemoteNotifications.
    /// </summary>
    partial void OnTelegramEnabledChanged(bool value) { SaveSetting("telegramEnabled", value); SyncRemoteNotifications(); }

    partial void OnTelegramBotTokenChanged(string value) { SaveSetting("telegramBotToken", value); SyncRemoteNotifications(); }

    partial void OnTelegramChatIdChanged(string value) { SaveSetting("telegramChatId", value); SyncRemoteNotifications(); }

    partial void OnDiscordWebhookEnabledChanged(bool value) { SaveSetting("discordWebhookEnabled", value); SyncRemoteNotifications(); }

    partial void OnDiscordWebhookUrlChanged(string value) { SaveSetting("discordWebhookUrl", value); SyncRemoteNotifications(); }

    partial void OnRemoteNotifyOnNewEntryChanged(bool value) { SaveSetting("remoteNotifyOnNewEntry", value); SyncRemoteNotifications(); }

    partial void OnRemoteNotifyOnThreatChanged(bool value) { SaveSetting("remoteNotifyOnThreat", value); SyncRemoteNotifications(); }

    partial void OnRemoteNotifyOnBlockedChanged(bool value) { SaveSetting("remoteNotifyOnBlocked", value); SyncRemoteNotifications(); }

    // ── Update settings handlers ────────────────────────────────────────────

    partial void OnAutoCheckUpdatesChanged(bool value)
    {
        SaveSetting("autoCheckUpdates", value);
        // The hook runs after the backing field is set, so AutoCheckUpdates already holds the new
        // value. The payload also carries the skipped version.
        _ = _pipeClient.SetUpdateSettingsAsync(new UpdateSettingsPayload(
            AutoCheckUpdates, AutoDownloadUpdates, SkippedUpdateVersion));
    }

    partial void OnAutoDownloadUpdatesChanged(bool value)
    {
        SaveSetting("autoDownloadUpdates", value);
        _ = _pipeClient.SetUpdateSettingsAsync(new UpdateSettingsPayload(
            AutoCheckUpdates, AutoDownloadUpdates, SkippedUpdateVersion));
    }

    // ── Filter changed handler ────────────────────────────────────────────

    partial void OnCurrentFilterChanged(string value) => ApplyFilter();
}
