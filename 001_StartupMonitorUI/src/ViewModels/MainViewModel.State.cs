using System.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using StartupMonitor.Shared.Models;
using StartupMonitor.UI.Services;
using StartupMonitor.UI.Views.Dialogs;

namespace StartupMonitor.UI.ViewModels;

/// <summary>
/// State and plumbing of the built MainViewModel that its other pieces use but do not declare.
/// The first region holds the members of the out-of-build pieces (OtherVersion.Fields, .Settings,
/// .Commands) that the built class needs; the second, members that no piece declares.
/// </summary>
public partial class MainViewModel : ObservableObject, IDisposable
{
    #region Moved from the variant pieces OtherVersion.Fields, .Settings and .Commands

    [ObservableProperty] private int _totalCount;
    [ObservableProperty] private int _enabledCount;
    [ObservableProperty] private int _blockedCount;

    [ObservableProperty] private bool _aiTestSuccess;

    [ObservableProperty] private bool _strictMode;
    [ObservableProperty] private bool _cpuThrottleEnabled;

    [ObservableProperty] private bool _autoBlockOnRemove;
    [ObservableProperty] private bool _killOnDisable;
    [ObservableProperty] private bool _silentMode;

    [ObservableProperty] private bool _aiAutonomousNetworkDecisionsEnabled;

    [ObservableProperty]
    private bool _isAiTesting;

    [ObservableProperty]
    private bool _kasperskyTestSuccess;

    [ObservableProperty]
    private bool _isKasperskyTesting;

    [ObservableProperty]
    private bool _guardBlockDangerousCli;

    [ObservableProperty]
    private bool _guardBlockTempPath;

    [ObservableProperty]
    private bool _guardBlockScripts;

    [ObservableProperty]
    private bool _guardBlockUnsigned;

    [ObservableProperty]
    private bool _guardBlockNewServices;

    [ObservableProperty]
    private bool _telegramEnabled;

    [ObservableProperty]
    private bool _discordWebhookEnabled;

    [ObservableProperty]
    private bool _telegramTestSuccess;

    [ObservableProperty]
    private bool _isTelegramTesting;

    [ObservableProperty]
    private bool _discordTestSuccess;

    [ObservableProperty]
    private bool _isDiscordTesting;

    [ObservableProperty]
    private bool _autoDownloadUpdates;
    [ObservableProperty]
    private string? _skippedUpdateVersion;

    [ObservableProperty]
    private bool _isCheckingUpdates;

    partial void OnLogSearchTextChanged(string value)
    {
        ApplyLogFilter();
    }

    [RelayCommand]
    private void ClearSearch()
    {
        LogSearchText = string.Empty;
    }

    private static readonly object _settingsLock = new object();

    #endregion
    #region Declared by no piece

    private readonly PipeClient _pipeClient;
    private UpdateAvailableWindow? _activeUpdateDialog;
    private CancellationTokenSource? _backgroundCts;
    private long _entriesRevision;

    // Flags switched with Interlocked: 0 is off, 1 is on.
    private int _allBackgroundSuspended;
    private int _isAlertWindowOpen;
    private int _isPollingNetworkAlerts;
    private int _isLoading;
    private int _pauseToggling;

    private bool _cpuTimerSuspended;
    private bool _isFirstPoll = true;
    private bool _isRestoring;
    private bool _taskManagerWasActive;

    private System.Threading.Timer? _cpuUsageTimer;
    private System.Threading.Timer? _pollingTimer;
    private System.Threading.Timer? _logWatchTimer;
    private System.Threading.Timer? _networkAlertPollerTimer;
    private System.Threading.Timer? _searchDebounceTimer;

    [ObservableProperty]
    private bool _isConnected;

    [ObservableProperty]
    private bool _isMonitoringPaused;

    public TaskManagerViewModel TaskManager { get; }

    /// <summary>
    /// Asked before a protected system entry is disabled, blocked or removed; false cancels.
    /// </summary>
    public Func<StartupEntry, string, bool>? SystemDangerConfirmationRequested { get; set; }

    private void OnPipeClientEventsReceived(object? sender, List<PipeMessage> batch) => ProcessBatchUpdate(batch);

    /// <summary>
    /// The current column flips its direction; another column starts ascending. The choice is saved.
    /// </summary>
    private void SortBy(string column)
    {
        if (_sortColumn == column)
        {
            _sortAscending = !_sortAscending;
        }
        else
        {
            _sortColumn = column;
            _sortAscending = true;
        }
        ApplySort();
        ApplyFilter();
        SaveSort();
    }

    /// <summary>
    /// The notice names only the version, so the check asks the service for the release and opens
    /// the update dialog when it is newer than this build.
    /// </summary>
    private Task HandleUpdateAvailableNoticeAsync(ActionNoticePayload payload)
    {
        App.Log($"MainViewModel: служба сообщила об обновлении ({payload.Name})");
        return CheckForUpdatesAsync();
    }

    #endregion
}
