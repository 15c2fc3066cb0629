/*
 * Holds the view model's service objects, its cached lists and the bindable state the WPF view
 * shows, and writes each edited setting into SettingsManager.Current. CommunityToolkit's
 * [ObservableProperty] makes a public property from each underscored field. After a new value is
 * stored, the generated setter calls the matching partial On...Changed method, and each setting is
 * written through there. The theme and language hooks first compare against the stored setting, so
 * a value that already matches it is not applied again. A search change reruns FilterEntries, so
 * the filtered view follows the text as it is typed.
 */
using System.Collections.ObjectModel;
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using StartupMonitor.Shared.Ipc;
using StartupMonitor.Shared.Models;
using StartupMonitor.UI.Services;
using Wpf.Ui.Controls;

namespace StartupMonitor.UI.ViewModels;

public partial class MainViewModel : ObservableObject, IDisposable
{
    /// <summary>
    /// Each service is created once for each view model instance, when its fields are initialized.
    /// </summary>
    private readonly StartupScanner _scanner = new();
    private readonly IpcClient _ipc = new();
    private readonly ToastService _toast = new();
    /// <summary>
    /// Readonly with no initializer, so a constructor must assign it before it is used.
    /// </summary>
    private readonly DispatcherTimer _toastTimer;
    private readonly ResourceMonitor _resourceMonitor = new();
    private readonly NetworkMonitor _networkMonitor = new();
    private readonly TaskbarMonitor _taskbarMonitor = new();
    private readonly ProcessWatchdog _processWatchdog = new();
    private readonly AiSecurityService _aiSecurityService = new();
    /// <summary>
    /// These are plain lists, not observable collections, so changing them sends no notification to
    /// the view.
    /// </summary>
    private List<StartupEntry> _allEntries = new();
    private List<BlacklistRule> _allBlacklistRules = new();

    // --- Pause Monitoring ---
    [ObservableProperty] private string _pauseMonitoringButtonText = "Pause Monitoring";
    [ObservableProperty] private string _pauseMonitoringButtonTooltip = "Pause or resume real-time monitoring";
    [ObservableProperty] private ControlAppearance _pauseMonitoringButtonAppearance = ControlAppearance.Primary;
    [ObservableProperty] private string _pauseMonitoringButtonIcon = "PauseCircle24";

    [ObservableProperty] private string _aiTestStatusMessage = "";

    [ObservableProperty] private ObservableCollection<StartupEntry> _entries = new();
    [ObservableProperty] private ObservableCollection<StartupEntry> _filteredEntries = new();
    [ObservableProperty] private ObservableCollection<BlacklistRule> _blacklist = new();
    [ObservableProperty] private string _searchText = "";
    [ObservableProperty] private string _selectedThemeCode = "dark";
    [ObservableProperty] private string _selectedLanguageCode = "en";
    [ObservableProperty] private bool _notifyOnNewEntry = true;
    [ObservableProperty] private bool _minimizeToTray;
    [ObservableProperty] private bool _startWithWindows;
    /// <summary>
    /// The default is 30, and the change hook logs it as a percentage.
    /// </summary>
    [ObservableProperty] private int _cpuThrottleThreshold = 30;
    [ObservableProperty] private string _currentCpuUsageText = "CPU: --%";
    [ObservableProperty] private string _cpuUsagePercentText = "--%";
    [ObservableProperty] private string _cpuUsageDetailText = "Getting CPU info...";

    // --- AI Security ---
    [ObservableProperty] private bool _aiEnabled;
    [ObservableProperty] private string _aiApiKey = "";
    [ObservableProperty] private string _aiApiUrl = "";
    [ObservableProperty] private string _aiModel = "gpt-4o";
    /// <summary>
    /// The mode is held as a plain string, and its hook logs every change.
    /// </summary>
    [ObservableProperty] private string _aiAutonomousDecisionMode = "ReportOnly";

    partial void OnSearchTextChanged(string value)
    {
        // Remembers the query in settings, then filters again at once.
        SettingsManager.Current.LastSearch = value;
        FilterEntries();
    }

    partial void OnSelectedThemeCodeChanged(string value)
    {
        // The generated setter already skips equal values; this check also skips a code that
        // matches the stored theme, such as one just loaded from settings.
        if (value != SettingsManager.Current.Theme)
        {
            SettingsManager.Current.Theme = value;
            // FromCode turns the string code into the value Apply takes.
            ThemeService.Apply(ThemeService.FromCode(value));
        }
    }

    partial void OnSelectedLanguageCodeChanged(string value)
    {
        if (value != SettingsManager.Current.Language)
        {
            SettingsManager.Current.Language = value;
            // The language is switched first, then ApplyLocalizedText refreshes the view model's
            // text.
            Localization.SetLanguage(value);
            ApplyLocalizedText();
        }
    }

    partial void OnNotifyOnNewEntryChanged(bool value) => SettingsManager.Current.NotifyOnNewEntry = value;

    partial void OnMinimizeToTrayChanged(bool value) => SettingsManager.Current.MinimizeToTray = value;

    partial void OnStartWithWindowsChanged(bool value)
    {
        SettingsManager.Current.StartWithWindows = value;
        // SetStartup is called with the new flag as well as storing it, so this toggle does more
        // than save a setting.
        SetStartup(value);
    }

    /// <summary>
    /// Hooks from here to the AI section both store and log each change, unlike the one-line hooks
    /// above, which only store it.
    /// </summary>
    partial void OnStrictModeChanged(bool value)
    {
        SettingsManager.Current.StrictMode = value;
        LogService.Info($"Strict mode changed: {value}");
    }

    partial void OnCpuThrottleEnabledChanged(bool value)
    {
        SettingsManager.Current.CpuThrottleEnabled = value;
        LogService.Info($"CPU throttle enabled changed: {value}");
    }

    partial void OnCpuThrottleThresholdChanged(int value)
    {
        SettingsManager.Current.CpuThrottleThreshold = value;
        LogService.Info($"CPU throttle threshold changed: {value}%");
    }

    partial void OnAutoBlockOnRemoveChanged(bool value)
    {
        SettingsManager.Current.AutoBlockOnRemove = value;
        LogService.Info($"Auto-block on remove changed: {value}");
    }

    partial void OnKillOnDisableChanged(bool value)
    {
        SettingsManager.Current.KillOnDisable = value;
        LogService.Info($"Kill-on-disable changed: {value}");
    }

    partial void OnSilentModeChanged(bool value)
    {
        SettingsManager.Current.SilentMode = value;
        LogService.Info($"Silent mode changed: {value}");
    }

    /// <summary>
    /// The AI connection hooks store values without a log line, so these hooks never write the API
    /// key to the log.
    /// </summary>
    partial void OnAiEnabledChanged(bool value) => SettingsManager.Current.AiEnabled = value;

    partial void OnAiApiKeyChanged(string value) => SettingsManager.Current.AiApiKey = value;

    partial void OnAiApiUrlChanged(string value) => SettingsManager.Current.AiApiUrl = value;

    partial void OnAiModelChanged(string value) => SettingsManager.Current.AiModel = value;

    partial void OnAiAutonomousNetworkDecisionsEnabledChanged(bool value) => SettingsManager.Current.AiAutonomousNetworkDecisionsEnabled = value;

    /// <summary>
    /// The mode is stored before it is logged, so the log line appears only after settings hold the
    /// new value.
    /// </summary>
    partial void OnAiAutonomousDecisionModeChanged(string value)
    {
        SettingsManager.Current.AiAutonomousDecisionMode = value;
        LogService.Info($"Autonomous AI decision mode changed: {value}");
    }
}
