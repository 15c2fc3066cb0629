/*
 * Holds the settings-page state of the main view model: a local scan service, guard rules, chat
 * and webhook notifications, and update display text. Most persisted properties have a change hook
 * that calls a save method for its group. Each save method fetches the current settings object
 * from the API service, copies that group's values onto it, and queues SaveSettingsAsync on the
 * thread pool without awaiting it. Each test command sets a testing flag and a localized
 * in-progress message, awaits a service call, then sets the success flag and a localized result
 * message. Dialog commands open modal windows owned by the main window.
 */
using System.Collections.ObjectModel;
using System.IO.Pipes;
using System.Windows;
using System.Windows.Threading;
using StartupMonitor.Shared;
using StartupMonitor.UI.Services;
using StartupMonitor.UI.Localization;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Wpf.Ui.Controls;
using StartupMonitor.UI.Views;

namespace StartupMonitor.UI.ViewModels;

public partial class MainViewModel : ObservableObject, IDisposable
{
    private readonly ApiService _apiService;
    private DispatcherTimer? _refreshTimer;
    private int _autoApproveSeconds = 30;
    public ObservableCollection<AutorunEntryViewModel> Entries { get; } = new();

    [ObservableProperty]
    private int _pendingCount;

    [ObservableProperty]
    private int _approvedToday;

    [ObservableProperty]
    private int _blockedToday;

    [ObservableProperty]
    private int _unapprovedCount;

    [ObservableProperty]
    private bool _isDriverInstalled;

    [ObservableProperty]
    private bool _isAgentRunning;

    /// <summary>
    /// Negated form of IsAiTesting, for bindings that need the opposite flag.
    /// </summary>
    public bool IsNotAiTesting => !IsAiTesting;

    [ObservableProperty]
    private bool _kasperskyEnabled;

    /// <summary>
    /// Every change to the enabled flag, the key or the URL saves all three scan settings at once,
    /// so the stored values follow the UI without a separate save step.
    /// </summary>
    partial void OnKasperskyEnabledChanged(bool value) => SaveKasperskySettings();

    [ObservableProperty]
    private string _kasperskyApiKey = string.Empty;

    partial void OnKasperskyApiKeyChanged(string value) => SaveKasperskySettings();

    /// <summary>
    /// The default endpoint is a local one, so the scan feature works against a service on the same
    /// machine unless the URL is changed.
    /// </summary>
    [ObservableProperty]
    private string _kasperskyApiUrl = "http://127.0.0.1:5001/api/scan";

    partial void OnKasperskyApiUrlChanged(string value) => SaveKasperskySettings();

    [ObservableProperty]
    private string _kasperskyTestStatusMessage = "";


    /// <summary>
    /// Only the three scan fields are overwritten on the fetched settings object, so values from
    /// other groups pass through unchanged. The save is queued with Task.Run and not awaited, so
    /// this returns before the write completes and the caller never sees its result.
    /// </summary>
    private void SaveKasperskySettings()
    {
        var settings = _apiService.GetSettings();
        settings.KasperskyEnabled = KasperskyEnabled;
        settings.KasperskyApiKey = KasperskyApiKey;
        settings.KasperskyApiUrl = KasperskyApiUrl;
        Task.Run(async () => await _apiService.SaveSettingsAsync(settings));
    }

    [RelayCommand]
    private async Task TestKaspersky()
    {
        // The flag is raised before the await so the UI can show progress while the test runs.
        IsKasperskyTesting = true;
        KasperskyTestStatusMessage = LocalizationService.GetString("AI_TEST_TESTING");

        // The service reports failure text through the callback. If the callback never runs, the
        // error stays empty and the failure message is formatted with an empty detail.
        var error = string.Empty;
        var testPassed = await _apiService.TestKasperskyAsync(
            KasperskyApiUrl,
            KasperskyApiKey,
                (message) => error = message);

        IsKasperskyTesting = false;
        // The status reuses the AI_TEST_* resource keys. For example, a failure reported as
        // "timeout" fills the placeholder in AI_TEST_FAILED with that text.
        KasperskyTestSuccess = testPassed;
        KasperskyTestStatusMessage = testPassed
            ? LocalizationService.GetString("AI_TEST_SUCCESS")
            : string.Format(
                LocalizationService.GetString("AI_TEST_FAILED"),
                error);
    }

    [RelayCommand]
    private void ManageKasperskySandbox()
    {
        // ShowDialog blocks until the window closes. Setting Owner keeps the window above the main
        // window.
        var window = new KasperskySandboxWindow();
        window.Owner = Application.Current.MainWindow;
        window.ShowDialog();
    }

    /// <summary>
    /// Starts as the string "Off". No change hook is shown for this property.
    /// </summary>
    [ObservableProperty]
    private string _autoGuardMode = "Off";


    /// <summary>
    /// The five guard flags each call SaveGuardSettings, which rewrites all five, so toggling one
    /// also persists the current values of the others.
    /// </summary>
    partial void OnGuardBlockDangerousCliChanged(bool value) => SaveGuardSettings();


    partial void OnGuardBlockTempPathChanged(bool value) => SaveGuardSettings();


    partial void OnGuardBlockScriptsChanged(bool value) => SaveGuardSettings();


    partial void OnGuardBlockUnsignedChanged(bool value) => SaveGuardSettings();


    partial void OnGuardBlockNewServicesChanged(bool value) => SaveGuardSettings();


    /// <summary>
    /// All eight notification properties route to SaveNotificationSettings, so any single change
    /// rewrites the whole notification group.
    /// </summary>
    partial void OnTelegramEnabledChanged(bool value) => SaveNotificationSettings();

    [ObservableProperty]
    private string _telegramBotToken = string.Empty;

    partial void OnTelegramBotTokenChanged(string value) => SaveNotificationSettings();

    [ObservableProperty]
    private string _telegramChatId = string.Empty;

    partial void OnTelegramChatIdChanged(string value) => SaveNotificationSettings();


    partial void OnDiscordWebhookEnabledChanged(bool value) => SaveNotificationSettings();

    [ObservableProperty]
    private string _discordWebhookUrl = string.Empty;

    partial void OnDiscordWebhookUrlChanged(string value) => SaveNotificationSettings();

    [ObservableProperty]
    private bool _remoteNotifyOnNewEntry;

    partial void OnRemoteNotifyOnNewEntryChanged(bool value) => SaveNotificationSettings();

    [ObservableProperty]
    private bool _remoteNotifyOnThreat;

    partial void OnRemoteNotifyOnThreatChanged(bool value) => SaveNotificationSettings();

    [ObservableProperty]
    private bool _remoteNotifyOnBlocked;

    partial void OnRemoteNotifyOnBlockedChanged(bool value) => SaveNotificationSettings();

    [ObservableProperty]
    private string _telegramTestStatusMessage = "";



    [ObservableProperty]
    private string _discordTestStatusMessage = "";



    /// <summary>
    /// Same fetch, copy and queued-save pattern as the other save methods, limited to the chat,
    /// webhook and remote-notify fields.
    /// </summary>
    private void SaveNotificationSettings()
    {
        var settings = _apiService.GetSettings();
        settings.TelegramEnabled = TelegramEnabled;
        settings.TelegramBotToken = TelegramBotToken;
        settings.TelegramChatId = TelegramChatId;
        settings.DiscordWebhookEnabled = DiscordWebhookEnabled;
        settings.DiscordWebhookUrl = DiscordWebhookUrl;
        settings.RemoteNotifyOnNewEntry = RemoteNotifyOnNewEntry;
        settings.RemoteNotifyOnThreat = RemoteNotifyOnThreat;
        settings.RemoteNotifyOnBlocked = RemoteNotifyOnBlocked;
        Task.Run(async () => await _apiService.SaveSettingsAsync(settings));
    }

    [RelayCommand]
    private async Task TestTelegram()
    {
        IsTelegramTesting = true;
        TelegramTestStatusMessage = LocalizationService.GetString("AI_TEST_TESTING");

        // The service returns error text. A null or empty result counts as success, and any other
        // text is shown inside the failure message.
        var error = await _apiService.TestTelegramAsync(TelegramBotToken, TelegramChatId, LocalizationService.GetString(""));

        IsTelegramTesting = false;
        TelegramTestSuccess = string.IsNullOrEmpty(error);
        TelegramTestStatusMessage = string.IsNullOrEmpty(error)
            ? LocalizationService.GetString("NOTIFICATIONS_TEST_SUCCESS")
            : string.Format(LocalizationService.GetString("AI_TEST_FAILED"), error);
    }

    [RelayCommand]
    private async Task TestDiscord()
    {
        IsDiscordTesting = true;
        DiscordTestStatusMessage = LocalizationService.GetString("AI_TEST_TESTING");

        // Same pattern as the chat test, with only the webhook URL passed in.
        var error = await _apiService.TestDiscordWebhookAsync(DiscordWebhookUrl);

        IsDiscordTesting = false;
        DiscordTestSuccess = string.IsNullOrEmpty(error);
        DiscordTestStatusMessage = string.IsNullOrEmpty(error)
            ? LocalizationService.GetString("NOTIFICATIONS_TEST_SUCCESS")
            : string.Format(LocalizationService.GetString("AI_TEST_FAILED"), error);
    }

    /// <summary>
    /// Copies only the guard flags, so fields from other groups on the fetched settings object are
    /// kept as they are.
    /// </summary>
    private void SaveGuardSettings()
    {
        var settings = _apiService.GetSettings();
        settings.GuardBlockDangerousCli = GuardBlockDangerousCli;
        settings.GuardBlockTempPath = GuardBlockTempPath;
        settings.GuardBlockScripts = GuardBlockScripts;
        settings.GuardBlockUnsigned = GuardBlockUnsigned;
        settings.GuardBlockNewServices = GuardBlockNewServices;
        Task.Run(async () => await _apiService.SaveSettingsAsync(settings));
    }

    /// <summary>
    /// Open the Baseline Manager dialog. Used to bulk-manage approved entries,
    /// review the full immutable audit trail, and revoke approvals.
    /// </summary>
    [RelayCommand]
    private void OpenBaselineManager()
    {
        var dialog = new BaselineManagerWindow(_apiService)
        {
            Owner = Application.Current.MainWindow
        };
        dialog.ShowDialog();
        // Refresh counts in case the manager made changes.
        _ = RefreshAsync();
    }

    /// <summary>
    /// Update checks default to on until a saved value replaces this.
    /// </summary>
    [ObservableProperty]
    private bool _autoCheckUpdates = true;

    


    [ObservableProperty]
    private string _updateStatusMessage = "";

    [ObservableProperty]
    private string _currentVersionAndLastCheckText = "";

    /// <summary>
    /// No initializer, so the filter starts as null.
    /// </summary>
    [ObservableProperty]
    private string _currentFilter;
}
