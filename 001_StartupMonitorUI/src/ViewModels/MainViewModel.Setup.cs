/*
 * Backs the main window: the constructor reads saved UI settings into observable properties, sends
 * them to the background service through the pipe client, starts a one-second CPU sampling timer
 * and subscribes to pipe and icon events. When the pipe connects, the settings are sent again,
 * data is loaded the first time only, and a five-second polling timer and a network alert poller
 * are started. When it disconnects, those timers are torn down and a reconnect is tried after
 * three seconds. Commands test the Telegram and Discord channels, check for updates by comparing
 * remote and local version numbers, and toggle the monitoring pause with retries. The master entry
 * list is shared by icon refresh and initial data loading under _entriesLock.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media;
using System.Windows.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using StartupMonitor.Shared.Models;
using StartupMonitor.Shared.Helpers;
using StartupMonitor.UI.Services;
using StartupMonitor.UI.Views.Dialogs;
using Wpf.Ui.Appearance;
using Wpf.Ui.Controls;

namespace StartupMonitor.UI.ViewModels
{
    public partial class MainViewModel : ObservableObject, IDisposable
    {
        public event Action<string, string, string> NotificationRequested;

        // === Telegram Test Logic ===
        [RelayCommand]
        private async Task TestTelegramAsync()
        {
            // A second click while a test is running returns here, so each channel has at most one
            // test request in flight; the flag is set before the first await.
            if (IsTelegramTesting) return;
            IsTelegramTesting = true;
            TelegramTestStatusMessage = LocalizationService.Instance.TestingRemoteNotificationStatus;
            try
            {
                // The sync call is made before the test request, so the test is sent after the
                // form's current notification values.
                SyncRemoteNotifications();
                var (success, message) = await _pipeClient.TestRemoteNotificationAsync("telegram");
                TelegramTestSuccess = success;
                TelegramTestStatusMessage = message;
            }
            catch (Exception ex)
            {
                // Any exception, including a pipe failure, is shown as a failed test with its
                // message instead of escaping the command.
                TelegramTestSuccess = false;
                TelegramTestStatusMessage = ex.Message;
            }
            finally
            {
                // Cleared on every path, including after an exception, so the test can be run
                // again.
                IsTelegramTesting = false;
            }
        }

        // === Discord Test Logic ===
        [RelayCommand]
        private async Task TestDiscordAsync()
        {
            // Uses its own flag and status fields, separate from Telegram, so the two channel
            // tests do not block each other.
            if (IsDiscordTesting) return;
            IsDiscordTesting = true;
            DiscordTestStatusMessage = LocalizationService.Instance.TestingRemoteNotificationStatus;
            try
            {
                SyncRemoteNotifications();
                var (success, message) = await _pipeClient.TestRemoteNotificationAsync("discord");
                DiscordTestSuccess = success;
                DiscordTestStatusMessage = message;
            }
            catch (Exception ex)
            {
                DiscordTestSuccess = false;
                DiscordTestStatusMessage = ex.Message;
            }
            finally
            {
                IsDiscordTesting = false;
            }
        }

        public void RefreshCurrentVersionAndLastCheck()
        {
            var version = (typeof(MainViewModel).Assembly.GetName().Version?.ToString(3)) ?? "1.2.2";
            var last = LoadSetting("lastUpdateCheckTime", string.Empty);
            // With no stored check time the text is just "v2.4.1". Otherwise the stored timestamp
            // string is appended after a bullet, exactly as it was saved.
            CurrentVersionAndLastCheckText = string.IsNullOrWhiteSpace(last) ? $"v{version}" : $"v{version} • {last}";
        }

        [RelayCommand]
        public async Task CheckForUpdatesAsync()
        {
            // Re-entrancy guard: a check already running makes further calls return at once.
            if (IsCheckingUpdates) return;
            IsCheckingUpdates = true;
            UpdateStatusMessage = LocalizationService.Instance.CheckingForUpdatesText;

            try
            {
                var result = await _pipeClient.CheckForUpdatesAsync();
                // A null result and an unsuccessful one both end here. The result's own error text
                // is preferred, and the last-check time is not updated in either case.
                if (result == null || !result.Success)
                {
                    UpdateStatusMessage = result?.ErrorMessage ?? LocalizationService.Instance.UpdateCheckFailedText;
                    return;
                }

                // Stored as day.month.year hours:minutes in local time, and read back verbatim by
                // RefreshCurrentVersionAndLastCheck.
                var now = DateTime.Now.ToString("dd.MM.yyyy HH:mm");
                SaveSetting("lastUpdateCheckTime", now);
                // Refreshed right after saving so the header shows the new check time at once.
                RefreshCurrentVersionAndLastCheck();

                // The service's answer is checked again locally, so an UpdateInfo whose version is
                // not newer than the running assembly counts as up to date.
                if (result.UpdateInfo != null && IsUpdateEffectivelyAvailable(result.UpdateInfo))
                {
                    UpdateStatusMessage = string.Format(LocalizationService.Instance.UpdateAvailableFormat, result.UpdateInfo.Version);
                    ShowUpdateAvailableDialog(result.UpdateInfo);
                }
                else
                {
                    UpdateStatusMessage = LocalizationService.Instance.UpdateLatestVersionInstalledText;
                }
            }
            catch (Exception ex)
            {
                UpdateStatusMessage = ex.Message;
            }
            finally
            {
                IsCheckingUpdates = false;
            }
        }

        /// <summary>
        /// When both the local and remote versions can be parsed, only the numbers decide. The
        /// service's availability flags are used only when one of them cannot be parsed.
        /// </summary>
        private static bool IsUpdateEffectivelyAvailable(UpdateInfo info)
        {
            if (info == null) return false;
            var current = typeof(MainViewModel).Assembly.GetName().Version;
            Version? remote = null;
            if (!string.IsNullOrWhiteSpace(info.Version))
            {
                // Parse errors are swallowed and leave remote null. For example, the tag "-3"
                // keeps its dash, fails Version.TryParse, becomes the single part -3, and new
                // Version(-3, 0, 0) throws. The flag-based fallback then decides.
                try { remote = ParseRemoteSemVer(CleanRemoteVersionTag(info.Version)); } catch { /* ignore */ }
            }

            if (current != null && remote != null)
            {
                // Only Major.Minor.Build is compared, because Version(1,2,3) is less than
                // Version(1,2,3,0). Math.Max turns an undefined Build (-1) from a two-part
                // assembly version into 0.
                var currentCore = new Version(current.Major, current.Minor, Math.Max(0, current.Build));
                // The remote version must be strictly greater, so equal versions mean no update.
                return remote > currentCore;
            }

            // Fallback when a version is missing or cannot be parsed: either availability flag
            // must be set, and IsNewerByDate must be false.
            return (info.IsUpdateAvailable || info.IsUpdateAvailableForClient) && !info.IsNewerByDate;
        }

        private static string CleanRemoteVersionTag(string rawTag)
        {
            // An empty tag becomes 0.0.0, which is never greater than a valid current version.
            if (string.IsNullOrWhiteSpace(rawTag)) return "0.0.0";
            var clean = rawTag.Trim().TrimStart('v', 'V');
            var dash = clean.IndexOf('-');
            // For example, "v1.4.0-beta.2" becomes "1.4.0". A dash at index 0 is not cut, so "-3"
            // stays as it is.
            return dash > 0 ? clean[..dash] : clean;
        }

        private static Version ParseRemoteSemVer(string versionStr)
        {
            if (Version.TryParse(versionStr, out var v))
            {
                var b = v.Build < 0 ? 0 : v.Build;
                var r = v.Revision < 0 ? -1 : v.Revision;
                return r < 0 ? new Version(v.Major, v.Minor, b) : new Version(v.Major, v.Minor, b, r);
            }

            // Version.TryParse rejects a single number, so "2" becomes 2.0.0 here. Any other
            // string that cannot be parsed, such as "1.x", becomes 0.0.0.
            var parts = versionStr.Split('.');
            if (parts.Length == 1 && int.TryParse(parts[0], out var major))
                return new Version(major, 0, 0);
            return new Version(0, 0, 0);
        }

        public void ShowUpdateAvailableDialog(UpdateInfo updateInfo)
        {
            // Without a running Application there is no dispatcher or owner window, so nothing is
            // shown.
            if (Application.Current == null) return;

            // Invoke runs the body on the UI thread and blocks the caller until it finishes, so
            // the method can be called from background threads.
            Application.Current.Dispatcher.Invoke(() =>
            {
                // Prevent multiple windows
                if (_activeUpdateDialog != null && _activeUpdateDialog.IsLoaded)
                {
                    // A repeated request only brings the open dialog to the front; the newer
                    // updateInfo passed in is not shown.
                    _activeUpdateDialog.Activate();
                    return;
                }

                // The callback receives a version string. It stores it in the property and in
                // settings, then sends the whole update settings payload to the service without
                // awaiting it.
                _activeUpdateDialog = new StartupMonitor.UI.Views.Dialogs.UpdateAvailableWindow(updateInfo, _pipeClient, skippedVersion =>
                {
                    SkippedUpdateVersion = skippedVersion;
                    SaveSetting("skippedUpdateVersion", skippedVersion);
                    _ = _pipeClient.SetUpdateSettingsAsync(new UpdateSettingsPayload(AutoCheckUpdates, AutoDownloadUpdates, skippedVersion));
                })
                {
                    Owner = Application.Current.MainWindow
                };

                // Clearing the field when the window closes lets the next call create a new
                // window.
                _activeUpdateDialog.Closed += (_, _) => _activeUpdateDialog = null;
                _activeUpdateDialog.Show();
            });
        }

        /// <summary>
        /// Replaces LogEntries with a new collection rather than editing it. Matching is a
        /// case-insensitive substring test on FullLine, Source or Level, so "warn" matches a Level
        /// of "Warning". Source order is kept, and blank search text shows everything.
        /// </summary>
        private void ApplyLogFilter()
        {
            if (string.IsNullOrWhiteSpace(LogSearchText))
            {
                LogEntries = new ObservableCollection<LogEntry>(_allLogEntries);
            }
            else
            {
                var filtered = _allLogEntries
                    .Where(e =>
                        e.FullLine.Contains(LogSearchText, StringComparison.OrdinalIgnoreCase) ||
                        e.Source.Contains(LogSearchText, StringComparison.OrdinalIgnoreCase) ||
                        e.Level.Contains(LogSearchText, StringComparison.OrdinalIgnoreCase))
                    .ToList();
                LogEntries = new ObservableCollection<LogEntry>(filtered);
            }
        }

        /// <summary>
        /// A new list is built on every get from the localization strings, so it follows the
        /// current language. The constructor's NewRuleMatchType default is its first item.
        /// </summary>
        public List<string> MatchTypes => 
        [
            StartupMonitor.UI.Services.LocalizationService.Instance.MatchTypePath,
            StartupMonitor.UI.Services.LocalizationService.Instance.MatchTypePathWildcard,
            StartupMonitor.UI.Services.LocalizationService.Instance.MatchTypePublisher,
            StartupMonitor.UI.Services.LocalizationService.Instance.MatchTypeSHA256
        ];
        /// <summary>
        /// Also rebuilt on each get; NewRuleAction starts as the first item.
        /// </summary>
        public List<string> Actions => 
        [
            StartupMonitor.UI.Services.LocalizationService.Instance.ActionNotifyRemove,
            StartupMonitor.UI.Services.LocalizationService.Instance.ActionNotifyOnly
        ];
        /// <summary>
        /// When set, redirects the file read by the Load*FromFile helpers below; null means
        /// ui-settings.json next to the executable.
        /// </summary>
        internal static string? CustomConfigPath { get; set; } = null;
        internal static string FilterConfigPath => CustomConfigPath ?? Path.Combine(
            AppContext.BaseDirectory, "ui-settings.json");

        /// <summary>
        /// Static, so it can run before any view model exists. A missing file, a missing key, a
        /// JSON null, a non-string value (GetString throws) and unreadable JSON all end in "dark".
        /// </summary>
        internal static string LoadThemeFromFile()
        {
            try
            {
                var path = FilterConfigPath;
                if (File.Exists(path))
                {
                    var json = File.ReadAllText(path).Trim();
                    using var doc = JsonDocument.Parse(json);
                    if (doc.RootElement.TryGetProperty("theme", out var t))
                        return t.GetString() ?? "dark";
                }
            }
            catch { }
            return "dark";
        }

        /// <summary>
        /// Same pattern as the theme reader, with "ru" as the fallback for every failure.
        /// </summary>
        internal static string LoadLanguageFromFile()
        {
            try
            {
                var path = FilterConfigPath;
                if (File.Exists(path))
                {
                    var json = File.ReadAllText(path).Trim();
                    using var doc = JsonDocument.Parse(json);
                    if (doc.RootElement.TryGetProperty("language", out var l))
                        return l.GetString() ?? "ru";
                }
            }
            catch { }
            return "ru";
        }

        /// <summary>
        /// Goes through LoadSetting with a default of true, rather than parsing the file directly
        /// like the two readers above.
        /// </summary>
        internal static bool LoadStartWithWindowsFromFile()
        {
            return LoadSetting("startWithWindows", true);
        }

        /// <summary>
        /// Cached once. The CPU timer always samples this process and leaves it out of the pair
        /// when ServicePid equals it.
        /// </summary>
        private readonly int _uiPid = Environment.ProcessId;
        /// <summary>
        /// Master entry list. SetInitialData replaces it and OnIconLoaded enumerates it, both while
        /// holding _entriesLock.
        /// </summary>
        private List<StartupEntry> _allEntries = [];
        private readonly object _entriesLock = new();
        /// <summary>
        /// Ids from the last full data set; SetInitialData rebuilds it with the default
        /// case-sensitive comparer.
        /// </summary>
        private HashSet<string> _previousEntryIds = [];

        [ObservableProperty]
        private string _serviceStatusDetails = "...";

        [ObservableProperty]
        private string _serviceVersion = "1.0.25";

        [ObservableProperty]
        private int? _servicePid = null;

        [ObservableProperty]
        private string _pauseMonitoringButtonText = StartupMonitor.UI.Services.LocalizationService.Instance["BtnPauseMonitoring"];

        [ObservableProperty]
        private string _pauseMonitoringButtonTooltip = StartupMonitor.UI.Services.LocalizationService.Instance["TooltipPauseMonitoring"];

        [ObservableProperty]
        private Wpf.Ui.Controls.ControlAppearance _pauseMonitoringButtonAppearance = Wpf.Ui.Controls.ControlAppearance.Secondary;

        [ObservableProperty]
        private string _pauseMonitoringButtonIcon = "Pause24";

        public ObservableCollection<SelectOption> LanguageOptions { get; set; } = [];

        public ObservableCollection<SelectOption> ThemeOptions { get; set; } = [];

        [ObservableProperty]
        private ObservableCollection<StartupEntry> _entries = [];

        [ObservableProperty]
        private ObservableCollection<StartupEntry> _filteredEntries = [];

        [ObservableProperty]
        private ObservableCollection<BlacklistRule> _blacklist = [];

        [ObservableProperty]
        private string _searchText = string.Empty;

        [ObservableProperty]
        private string _selectedThemeCode = "dark";

        [ObservableProperty]
        private string _selectedLanguageCode = "ru";

        [ObservableProperty]
        private bool _notifyOnNewEntry = true;

        [ObservableProperty]
        private bool _minimizeToTray = true;


        [ObservableProperty]
        private bool _startWithWindows = true;

        [ObservableProperty]
        private int _cpuThrottleThreshold = 70;

        [ObservableProperty]
        private string _currentCpuUsageText = "...";

        [ObservableProperty]
        private string _cpuUsagePercentText = "0%";

        [ObservableProperty]
        private string _cpuUsageDetailText = "";

        [ObservableProperty]
        private bool _aiEnabled = true;

        [ObservableProperty]
        private string _aiApiKey = string.Empty;

        [ObservableProperty]
        private string _aiApiUrl = "https://api.groq.com/openai/v1/chat/completions";

        [ObservableProperty]
        private string _aiModel = "openai/gpt-oss-120b";

        [ObservableProperty]
        private string _aiTestStatusMessage = string.Empty;

        [ObservableProperty]
        private string _aiAutonomousDecisionMode = "AllowSession";

        /// <summary>
        /// The codes match AiAutonomousDecisionMode, whose field default and saved-setting default
        /// both select the first option.
        /// </summary>
        public IReadOnlyList<AutonomousDecisionModeOption> AutonomousDecisionModeOptions { get; } =
        [
            new("AllowSession", "Временно разрешать соединение"),
            new("BlockSession", "Временно блокировать соединение")
        ];

        [ObservableProperty]
        private bool _kasperskyEnabled = true;

        [ObservableProperty]
        private string _kasperskyApiKey = "YOUR_KASPERSKY_API_KEY";

        [ObservableProperty]
        private string _kasperskyApiUrl = "https://opentip.kaspersky.com/api/v1/search/hash";

        [ObservableProperty]
        private string _kasperskyTestStatusMessage = string.Empty;

        [ObservableProperty]
        private string _autoGuardMode = "AuditOnly";

        [ObservableProperty]
        private string _telegramBotToken = string.Empty;

        [ObservableProperty]
        private string _telegramChatId = string.Empty;

        [ObservableProperty]
        private string _discordWebhookUrl = string.Empty;

        [ObservableProperty]
        private bool _remoteNotifyOnNewEntry = true;

        [ObservableProperty]
        private bool _remoteNotifyOnThreat = true;

        [ObservableProperty]
        private bool _remoteNotifyOnBlocked = true;

        [ObservableProperty]
        private string _telegramTestStatusMessage = string.Empty;

        [ObservableProperty]
        private string _discordTestStatusMessage = string.Empty;


        [ObservableProperty]
        private bool _autoCheckUpdates = true;

        [ObservableProperty]
        private string _updateStatusMessage = string.Empty;

        [ObservableProperty]
        private string _currentVersionAndLastCheckText = string.Empty;

        [ObservableProperty]
        private string _currentFilter = "all";

        [ObservableProperty]
        private ObservableCollection<RemovedEntry> _removedEntries = [];

        [ObservableProperty]
        private ObservableCollection<HistoryEntry> _historyEntries = [];

        [ObservableProperty]
        private ObservableCollection<LogEntry> _logEntries = [];

        [ObservableProperty]
        private string _logSearchText = string.Empty;

        [ObservableProperty]
        private List<LogEntry> _allLogEntries = [];

        [ObservableProperty]
        private string _newRuleValue = string.Empty;

        [ObservableProperty]
        private string _newRuleMatchType = "";

        [ObservableProperty]
        private string _newRuleAction = "";

        /// <summary>
        /// Both snapshot collections compare keys case-insensitively, unlike _previousEntryIds.
        /// </summary>
        public HashSet<string> SnapshotAddedEntryIds { get; } = new(StringComparer.OrdinalIgnoreCase);
        public Dictionary<string, string> SnapshotModifiedEntrySummaries { get; } = new(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Collected once, when the view model is constructed.
        /// </summary>
        [ObservableProperty]
        private SystemComputerInfo _computerInfo = SystemComputerInfo.Collect();

        [ObservableProperty]
        private string _bootTimeDeltaText = string.Empty;

        [ObservableProperty]
        private string _bootTimeDeltaColor = "#888888";

        /// <summary>
        /// The order is: saved settings into properties, autostart check, configuration pushed to
        /// the service, CPU timer, filter and sort, then event subscriptions last, so a later
        /// Connected event sees loaded settings.
        /// </summary>
        public MainViewModel(PipeClient pipeClient)
        {
            _pipeClient = pipeClient;
            InitOptions();
            
            // Set initial dynamic text
            NewRuleMatchType = StartupMonitor.UI.Services.LocalizationService.Instance.MatchTypePath;
            NewRuleAction = StartupMonitor.UI.Services.LocalizationService.Instance.ActionNotifyRemove;

            // Load settings before connecting
            SelectedThemeCode = LoadSetting("theme", "dark");
            SelectedLanguageCode = LoadSetting("language", "ru");
            NotifyOnNewEntry = LoadSetting("notifyOnNewEntry", true);
            MinimizeToTray = LoadSetting("minimizeToTray", true);
            StrictMode = LoadSetting("strictMode", false);
            AutoBlockOnRemove = LoadSetting("autoBlockOnRemove", false);
            KillOnDisable = LoadSetting("killOnDisable", false);
            SilentMode = LoadSetting("silentMode", false);
            
            // AI Settings
            AiEnabled = LoadSetting("aiEnabled", true);
            AiApiKey = LoadSetting("aiApiKey", string.Empty);
            AiApiUrl = LoadSetting("aiApiUrl", "https://api.groq.com/openai/v1/chat/completions");
            AiModel = LoadSetting("aiModel", "openai/gpt-oss-120b");
            AiAutonomousNetworkDecisionsEnabled = LoadSetting("aiAutonomousNetworkDecisionsEnabled", false);
            AiAutonomousDecisionMode = LoadSetting("aiAutonomousDecisionMode", "AllowSession");

            StartWithWindows = LoadSetting("startWithWindows", true);

            CpuThrottleEnabled = LoadSetting("cpuThrottleEnabled", false);
            CpuThrottleThreshold = LoadSetting("cpuThrottleThreshold", 70);
            
            // Remote Notifications
            TelegramEnabled = LoadSetting("telegramEnabled", false);
            TelegramBotToken = LoadSetting("telegramBotToken", string.Empty);
            TelegramChatId = LoadSetting("telegramChatId", string.Empty);
            DiscordWebhookEnabled = LoadSetting("discordWebhookEnabled", false);
            DiscordWebhookUrl = LoadSetting("discordWebhookUrl", string.Empty);
            RemoteNotifyOnNewEntry = LoadSetting("remoteNotifyOnNewEntry", true);
            RemoteNotifyOnThreat = LoadSetting("remoteNotifyOnThreat", true);
            RemoteNotifyOnBlocked = LoadSetting("remoteNotifyOnBlocked", true);
            KasperskyEnabled = LoadSetting("kasperskyEnabled", true);
            KasperskyApiKey = LoadSetting("kasperskyApiKey", "YOUR_KASPERSKY_API_KEY");
            KasperskyApiUrl = LoadSetting("kasperskyApiUrl", "https://opentip.kaspersky.com/api/v1/search/hash");
            AutoGuardMode = LoadSetting("autoGuardMode", "AuditOnly");
            GuardBlockDangerousCli = LoadSetting("guardBlockDangerousCli", false);
            GuardBlockTempPath = LoadSetting("guardBlockTempPath", false);
            GuardBlockScripts = LoadSetting("guardBlockScripts", false);
            GuardBlockUnsigned = LoadSetting("guardBlockUnsigned", false);
            GuardBlockNewServices = LoadSetting("guardBlockNewServices", false);

            AutoCheckUpdates = LoadSetting("autoCheckUpdates", true);
            AutoDownloadUpdates = LoadSetting("autoDownloadUpdates", false);
            // The explicit string? type argument allows null as the default, meaning no version
            // has been skipped.
            SkippedUpdateVersion = LoadSetting<string?>("skippedUpdateVersion", null);
            // Called after loading so the version header is filled before any update check runs.
            RefreshCurrentVersionAndLastCheck();

            // Ensure exactly one autostart entry
            AutostartService.EnsureSingleAutostartEntry(StartWithWindows);

            // Apply initial configurations to Service
            _pipeClient.SetKillOnDisableAsync(KillOnDisable);
            // These calls are started before any connection exists. OnPipeClientConnected sends
            // kill-on-disable, strict mode, CPU throttle and notification settings again once the
            // pipe is up.
            _pipeClient.SetStrictModeAsync(StrictMode);
            _pipeClient.SetCpuThrottleAsync(CpuThrottleEnabled, CpuThrottleThreshold);
            // A stored key is sent straight to the service; with no stored key, SyncAiConfigAsync
            // handles the AI configuration instead.
            if (!string.IsNullOrWhiteSpace(AiApiKey))
            {
                _pipeClient.SetAiConfigAsync(AiApiKey, AiApiUrl, AiModel);
            }
            else
            {
                _ = SyncAiConfigAsync();
            }
            _pipeClient.SetAiAutonomousDecisionsAsync(AiAutonomousNetworkDecisionsEnabled, AiAutonomousDecisionMode);
            _pipeClient.SetKasperskyConfigAsync(KasperskyEnabled, KasperskyApiKey, KasperskyApiUrl);
            _pipeClient.SetUpdateSettingsAsync(new UpdateSettingsPayload(AutoCheckUpdates, AutoDownloadUpdates, SkippedUpdateVersion));
            
            // Send remote notification configs
            SyncRemoteNotifications();
            SyncAutoGuardConfig();
            _ = SyncAiConfigAsync();

            // The callback runs on a thread-pool thread every second after a one-second delay.
            // _cpuTimerSuspended skips sampling without stopping the timer.
            _cpuUsageTimer = new System.Threading.Timer(_ =>
            {
                if (_cpuTimerSuspended) return;

                // The empty catch swallows errors from a single tick. An exception escaping a
                // System.Threading.Timer callback would end the process.
                try
                {
                    var sPid = ServicePid;
                    // ServicePid is read once into a local. For example, UI pid 1000 and service
                    // pid 4321 give [1000, 4321]; a null, zero or equal service pid gives [1000]
                    // alone.
                    var pids = sPid.HasValue && sPid.Value > 0 && sPid.Value != _uiPid ? [_uiPid, sPid.Value] : new[] { _uiPid };
                    var (total, external) = CpuUsageHelper.GetCpuUsagePairForPids(pids);

                    var format = StartupMonitor.UI.Services.LocalizationService.Instance.CurrentCpuUsageFormat;
                    // Formatted on the timer thread; only the property assignments below are
                    // marshalled to the UI thread.
                    var text = string.Format(System.Globalization.CultureInfo.CurrentUICulture, format, total, external);

                    // The null-conditionals skip the update when the Application or its dispatcher
                    // is already gone.
                    Application.Current?.Dispatcher?.Invoke(() =>
                    {
                        CurrentCpuUsageText = text;
                        CpuUsagePercentText = $"{total:F1}%";
                        CpuUsageDetailText = string.Format(System.Globalization.CultureInfo.CurrentUICulture, 
                            StartupMonitor.UI.Services.LocalizationService.Instance["CpuExternalFormat"], 
                            external.ToString("F1"));
                    });
                }
                catch { }
            }, null, TimeSpan.FromSeconds(1), TimeSpan.FromSeconds(1));
            CurrentFilter = LoadFilter();
            LoadSort();

            // Initialize TaskManager ViewModel
            TaskManager = new TaskManagerViewModel(_pipeClient);



            _pipeClient.Connected += OnPipeClientConnected;
            _pipeClient.EventsReceived += OnPipeClientEventsReceived;
            _pipeClient.Disconnected += OnPipeClientDisconnected;
            StartupMonitor.UI.Services.AppIconService.IconLoaded += OnIconLoaded;
        }

        /// <summary>
        /// BeginInvoke queues the work without blocking the thread that raised the event. An entry
        /// matches if either its raw FilePath or its FastCleanPath form equals path, ignoring case.
        /// </summary>
        private void OnIconLoaded(string path, ImageSource icon)
        {
            var dispatcher = Application.Current?.Dispatcher;
            dispatcher?.BeginInvoke(() =>
            {
                // The lock is taken inside the dispatched work because SetInitialData may swap
                // _allEntries at any time.
                lock (_entriesLock)
                {
                    foreach (var entry in _allEntries)
                    {
                        if (string.Equals(entry.FilePath, path, StringComparison.OrdinalIgnoreCase) ||
                            string.Equals(StartupMonitor.UI.Services.AppIconService.FastCleanPath(entry.FilePath), path, StringComparison.OrdinalIgnoreCase))
                        {
                            entry.RefreshIcon();
                        }
                    }
                }
            });
        }

        /// <summary>
        /// The order is: mark connected, refresh service info without awaiting, send configuration
        /// again, load data only if nothing was loaded before, then start the timers again.
        /// </summary>
        private async void OnPipeClientConnected(object? sender, EventArgs e)
        {
            App.Log("MainViewModel: Connected event");
            IsConnected = true;
            _ = UpdateServiceInfoAsync();
            _pipeClient.SetKillOnDisableAsync(KillOnDisable);
            _pipeClient.SetStrictModeAsync(StrictMode);
            _pipeClient.SetCpuThrottleAsync(CpuThrottleEnabled, CpuThrottleThreshold);
            _pipeClient.SetLanguageAsync(SelectedLanguageCode);
            SyncRemoteNotifications();
            SyncAutoGuardConfig();
            
            if (!IsDataLoaded)
            {
                App.Log("MainViewModel: Connected → LoadDataAsync (IsDataLoaded=false)");
                await LoadDataAsync();
            }
            else
            {
                App.Log("MainViewModel: Connected → IsDataLoaded=true, запускаю polling");
            }
            _networkAlertPollerTimer?.Dispose();
            _networkAlertPollerTimer = null;

            // The previous polling timer is disposed first so reconnects do not stack timers. A
            // new one is created only when monitoring is neither paused nor suspended, with its
            // first tick after five seconds.
            _pollingTimer?.Dispose();
            if (!IsMonitoringPaused && !IsAllBackgroundSuspended)
            {
                _pollingTimer = new System.Threading.Timer(async _ => await LoadDataIfChanged(),
                    null, TimeSpan.FromSeconds(5), TimeSpan.FromSeconds(5)); // 5s fallback — push основной
            }
            StartNetworkAlertPoller();
            _ = RefreshSavedSnapshotsCountAsync();
            App.Log("MainViewModel: Connected handler завершён");
        }

        /// <summary>
        /// Stops both pollers and updates the status text right away, then schedules one reconnect
        /// attempt after three seconds without awaiting it.
        /// </summary>
        private async void OnPipeClientDisconnected(object? sender, EventArgs e)
        {
            App.Log("MainViewModel: Disconnected event");
            IsConnected = false;
            _networkAlertPollerTimer?.Dispose();
            _networkAlertPollerTimer = null;
            _pollingTimer?.Dispose();
            _pollingTimer = null;
            StopNetworkAlertPoller();
            UpdateServiceStatusText();

            await Task.Delay(3000);
            App.Log("MainViewModel: Disconnected → ConnectAsync");
            _ = ConnectAsync();
        }

        /// <summary>
        /// Disconnected takes priority over paused. An unknown PID is shown as "?".
        /// </summary>
        public void UpdateServiceStatusText()
        {
            var loc = StartupMonitor.UI.Services.LocalizationService.Instance;
            if (!IsConnected)
            {
                ServiceStatusDetails = loc["StatusServiceStopped"];
            }
            else if (IsMonitoringPaused)
            {
                ServiceStatusDetails = string.Format(loc["StatusServicePaused"], ServiceVersion, ServicePid?.ToString() ?? "?");
            }
            else
            {
                ServiceStatusDetails = string.Format(loc["StatusServiceActive"], ServiceVersion, ServicePid?.ToString() ?? "?");
            }
        }

        /// <summary>
        /// The finally block refreshes the status text even when the call throws or returns null,
        /// so the text still reflects IsConnected.
        /// </summary>
        public async Task UpdateServiceInfoAsync()
        {
            try
            {
                var info = await _pipeClient.GetServiceInfoAsync();
                if (info != null)
                {
                    ServicePid = info.Pid;
                    ServiceVersion = info.Version;
                    IsMonitoringPaused = info.IsPaused;
                }
            }
            catch (Exception ex)
            {
                App.Log("UpdateServiceInfoAsync error: " + ex.Message);
            }
            finally
            {
                UpdateServiceStatusText();
            }
        }

        [RelayCommand]
        public async Task TogglePauseMonitoringAsync()
        {
            // Interlocked.Exchange returns the old value, so 1 means a toggle is already running
            // and this call returns at once. The finally block resets it to 0.
            if (Interlocked.Exchange(ref _pauseToggling, 1) == 1) return;
            try
            {
                // Fixed once, so every retry asks for the same direction even if
                // IsMonitoringPaused changes meanwhile.
                var targetPaused = !IsMonitoringPaused;
                App.Log($"[TogglePauseMonitoringAsync] Запрос переключения: targetPaused={targetPaused} (текущий IsMonitoringPaused={IsMonitoringPaused})");
                
                bool ok = false;
                // Up to three attempts, each followed by a 200 ms delay when it returns false.
                // Three failures therefore cost about 600 ms before the state query below.
                for (int attempt = 1; attempt <= 3; attempt++)
                {
                    ok = targetPaused
                        ? await _pipeClient.PauseMonitoringAsync()
                        : await _pipeClient.ResumeMonitoringAsync();
                    if (ok) break;

                    App.Log($"[TogglePauseMonitoringAsync] Попытка {attempt} вернула false, повтор через 200мс...");
                    await Task.Delay(200);
                }

                if (!ok)
                {
                    App.Log($"[TogglePauseMonitoringAsync] Не удалось переключить мониторинг после 3 попыток. Запрос актуального состояния.");
                    // After three failures, the service is asked for its real state instead of
                    // guessing it.
                    await UpdateServiceInfoAsync(); // Синхронизируем состояние
                    return;
                }

                // Set through the dispatcher when one exists, so the change happens on the UI
                // thread whichever thread resumed this method.
                if (Application.Current?.Dispatcher != null)
                {
                    await Application.Current.Dispatcher.InvokeAsync(() =>
                    {
                        IsMonitoringPaused = targetPaused;
                    });
                }
                else
                {
                    IsMonitoringPaused = targetPaused;
                }
                App.Log($"[TogglePauseMonitoringAsync] Успешно переключено: IsMonitoringPaused={IsMonitoringPaused}");
            }
            catch (Exception ex)
            {
                App.Log("TogglePauseMonitoringAsync error: " + ex.Message);
            }
            finally
            {
                Interlocked.Exchange(ref _pauseToggling, 0);
            }
        }

        /// <summary>
        /// Resets the revision counter and stores the caller's list by reference under the lock.
        /// Duplicate Ids collapse in the id set. The blacklist is applied before sorting, stats and
        /// filtering so those steps see it, and IsDataLoaded is set last, which stops
        /// OnPipeClientConnected from loading the data again.
        /// </summary>
        public void SetInitialData(List<StartupEntry> entries, List<BlacklistRule> rules)
        {
            _entriesRevision = 0;

            lock (_entriesLock)
                _allEntries = entries;
            _previousEntryIds = entries.Select(e => e.Id).ToHashSet();
            _isFirstPoll = true;

            ApplyBlacklistToEntries(rules);
            ApplySort();
            RefreshStats();
            ApplyFilter();
            Blacklist = new ObservableCollection<BlacklistRule>(rules);
            IsDataLoaded = true;
        }
    }
}
