/*
 * Code-behind for a WPF network-security hub that gets its data from a background service through
 * a PipeClient: firewall status and profiles, filtering mode, alert toggles, firewall rules and
 * port-defender settings, plus bans, live connections and the access matrix. Activate starts the 1
 * s ban-countdown and 30 s ban-reload timers, and the 2 s live-connection timer when auto-refresh
 * is checked, then runs RefreshAllAsync, which calls each loader in turn; Deactivate stops the
 * timers and clears _isActive. The loaders shown here catch their own errors and report them on
 * the status line, so one failure does not stop the rest. _isLoading and _suppressAlertsToggle let
 * toggle handlers skip changes made by code, and _suppressModeEvents is raised the same way around
 * the mode radio buttons.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Win32;
using StartupMonitor.Shared.Models;
using StartupMonitor.Shared.Models.Firewall;
using StartupMonitor.UI.Controls;
using StartupMonitor.UI.Models;
using StartupMonitor.UI.Services;

namespace StartupMonitor.UI.Views
{
    public partial class NetworkSecurityHubView : UserControl
    {
        private readonly PipeClient _pipeClient;
        private readonly DispatcherTimer _banTimer;
        private readonly DispatcherTimer _bansRefreshTimer;
        private readonly DispatcherTimer _liveConnTimer;
        private List<FirewallRuleRow> _allRules = new();
        private List<BanRow> _banRows = new();
        /// <summary>
        /// The defender grid is bound to this collection once, in the constructor;
        /// LoadDefenderAsync clears and refills it in place, so the binding never has to be
        /// replaced.
        /// </summary>
        private readonly ObservableCollection<PortDefenderPortItem> _defenderPortsCollection = new();
        private bool _alertsEnabled;
        private bool _suppressAlertsToggle;
        private PortDefenderConfigDto? _defenderConfig;
        private Shared.Models.Firewall.FirewallFilteringMode _currentMode;
        private RuleFilter _activeFilter;
        private bool _isLoading;
        private bool _suppressModeEvents;
        private string _searchText = string.Empty;

        // Состояние для вкладки «Интернет»
        private List<LiveConnectionRow> _allConnections = new();
        private string _connSearchText = string.Empty;
        private ConnFilter _activeConnFilter;
        private bool _isLoadingConn;
        private bool _isActive;
        private bool _isRefreshingTimeline;
        private DateTime _lastTimelineRefreshUtc = DateTime.MinValue;
        /// <summary>
        /// Key and arguments of the last status message set by resource key. OnLanguageChanged
        /// formats them again, so that message follows a language switch.
        /// </summary>
        private string? _localizedStatusKey;
        private object[] _localizedStatusArguments = Array.Empty<object>();
        private string? _defenderLoadError;

        // Состояние для вкладки «Access Matrix UX 2.0»
        private List<FirewallAppEntry> _allWhitelistApps = new();
        private List<FirewallAppEntry> _allBlacklistApps = new();
        private string _whitelistSearchText = string.Empty;
        private string _blacklistSearchText = string.Empty;
        private readonly Dictionary<int, string> _processPathCache = new();
        /// <summary>
        /// Compared case-insensitively, so two spellings of an address that differ only in letter
        /// case count as one entry.
        /// </summary>
        private HashSet<string> _blockedIps = new(StringComparer.OrdinalIgnoreCase);
        private List<AppAccessMatrixItemViewModel> _allMatrixItems = new();
        private string _matrixSearchText = string.Empty;
        private string _matrixFilterChip = "All";
        private bool _isLoadingMatrix;
        private bool _isApplyingMatrixPolicy;
        private TimeSpan _currentTimeWindow = TimeSpan.FromHours(1);
        private DateTime? _selectedTimeSlice;
        private List<NetworkConnectionHistoryItem> _hubHistoryAll = new();

        public NetworkSecurityHubView() : this(new PipeClient())
        {
        }

        /// <summary>
        /// A null pipeClient is replaced with a new, unconnected client, so _pipeClient is never
        /// null after construction.
        /// </summary>
        public NetworkSecurityHubView(PipeClient pipeClient)
        {
            InitializeComponent();
            GridDefenderProtectedPorts.ItemsSource = _defenderPortsCollection;

            _pipeClient = pipeClient ?? new PipeClient();
            _banTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
            _banTimer.Tick += (_, _) => RefreshBanCountdowns();
            _bansRefreshTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(30) };
            // Reloads bans every 30 s in silent mode; the 1 s timer above only updates the
            // countdowns already shown.
            _bansRefreshTimer.Tick += async (_, _) => await LoadBansAsync(silent: true);

            _liveConnTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(2) };
            // Created stopped; Activate starts it only when the auto-refresh checkbox is checked.
            _liveConnTimer.Tick += async (_, _) => await LoadLiveConnectionsAsync();

            MainTabs.SelectionChanged += (s, e) => {
                // SelectionChanged is a routed event that bubbles, so selection changes from lists
                // or combo boxes inside a tab also reach this handler; only changes made by the
                // tab control itself move the tab buttons.
                if (e.Source == MainTabs)
                {
                    UpdateTabButtons(MainTabs.SelectedIndex);
                }
            };

            // Activate runs first, which may start a full refresh without awaiting it; the service
            // check and the access-matrix load follow, and any exception from them is swallowed.
            Loaded += async (_, _) =>
            {
                Activate();
                try
                {
                    await EnsureServiceAvailableAsync(
                        "Сетевой центр (брандмауэр, активные подключения, правила)",
                        LocalizationService.Instance["ProtectionShortTitle"],
                        "статус брандмауэра, список сетевых правил, активные соединения ОС, защита портов");
                    
                    await LoadAccessMatrixAsync();
                }
                catch { }
            };

            Unloaded += (_, _) => Deactivate();
            IsVisibleChanged += OnIsVisibleChanged;

            // The weak-event manager keeps the LocalizationService singleton from holding this
            // view alive; an empty property name subscribes to every property change.
            PropertyChangedEventManager.AddHandler(LocalizationService.Instance, OnLanguageChanged, string.Empty);
            ApplyHubHistoryFilter();
        }

        /// <summary>
        /// A hub created from XAML gets its own pipe client, which is not connected yet. If the
        /// service cannot be reached, the status line says which feature needs it and for what.
        /// </summary>
        private async Task EnsureServiceAvailableAsync(string feature, string title, string needs)
        {
            // Returns at once when already connected, so calling this again does not reconnect.
            if (_pipeClient.IsConnected) return;
            await _pipeClient.ConnectAsync();
            if (!_pipeClient.IsConnected)
                SetStatus($"{title}: служба Startup Monitor недоступна. {feature} получает от неё {needs}.");
        }

        /// <summary>
        /// Re-renders every text built from localized resources: the defender summaries, the
        /// history filter and, if the last status came from a resource key, the status line.
        /// </summary>
        private void OnLanguageChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            UpdateDefenderPortsSummary();
            UpdateDefenderConfigurationSummary();
            ApplyHubHistoryFilter();
            
            if (_localizedStatusKey is not null)
            {
                TxtStatus.Text = LocalizationService.Instance.Format(_localizedStatusKey, _localizedStatusArguments);
            }
        }

        /// <summary>
        /// Stops the timers if the view is finalized; each Stop has its own try so one failure does
        /// not skip the others.
        /// </summary>
        ~NetworkSecurityHubView() 
        {
            try { _banTimer?.Stop(); } catch { }
            try { _bansRefreshTimer?.Stop(); } catch { }
            try { _liveConnTimer?.Stop(); } catch { }
        }

        /// <summary>
        /// Tab buttons carry their tab index as a string Tag; a Tag that is not an integer string
        /// does nothing. Tags 5 and 1 also start a load without awaiting it, and tags 0, 2, 3 and 4
        /// only switch the tab.
        /// </summary>
        private void OnTabNavClick(object sender, RoutedEventArgs e)
        {
            if (sender is FrameworkElement fe && fe.Tag is string tagStr && int.TryParse(tagStr, out int tag))
            {
                MainTabs.SelectedIndex = tag;
                UpdateTabButtons(tag);
                
                // Load data if going to history or matrix
                if (tag == 5)
                {
                    _ = LoadHubHistoryAsync();
                }
                else if (tag == 1)
                {
                    _ = LoadAccessMatrixAsync();
                }
            }
        }

        private void UpdateTabButtons(int selectedIdx)
        {
            // The array order matches tab indices 0 to 5 (Connections, Access Matrix, Rules, Port
            // Defender, Attack Log, History), so button i gets the Primary look only when i equals
            // selectedIdx; null buttons are skipped.
            var buttons = new[] { TabBtnConnections, TabBtnAccessMatrix, TabBtnRules, TabBtnPortDefender, TabBtnAttackLog, TabBtnHistory };
            for (int i = 0; i < buttons.Length; i++)
            {
                if (buttons[i] != null)
                {
                    buttons[i].Appearance = (i == selectedIdx) ? Wpf.Ui.Controls.ControlAppearance.Primary : Wpf.Ui.Controls.ControlAppearance.Secondary;
                }
            }
        }

        public void Deactivate()
        {
            try
            {
                // When called off the UI thread, the call is queued on the dispatcher with
                // BeginInvoke and this call returns, so the timers stop a little later, not before
                // the return.
                if (!Dispatcher.CheckAccess())
                {
                    try { Dispatcher.BeginInvoke(new Action(Deactivate)); } catch { }
                    return;
                }
            }
            catch { }

            // Clearing _isActive makes any later RefreshAllAsync return at once until Activate
            // runs again.
            _isActive = false;
            try { _banTimer?.Stop(); } catch { }
            try { _bansRefreshTimer?.Stop(); } catch { }
            try { _liveConnTimer?.Stop(); } catch { }
        }

        public void Activate()
        {
            try
            {
                if (!Dispatcher.CheckAccess())
                {
                    try { Dispatcher.BeginInvoke(new Action(Activate)); } catch { }
                    return;
                }
            }
            catch { }

            try
            {
                // A hidden view or a minimized window ends Activate here: no timer starts,
                // _isActive keeps its old value and no refresh is started.
                if (!IsVisible || Window.GetWindow(this)?.WindowState == System.Windows.WindowState.Minimized) return;

                _isActive = true;
                if (_banTimer != null && !_banTimer.IsEnabled) _banTimer.Start();
                if (_bansRefreshTimer != null && !_bansRefreshTimer.IsEnabled) _bansRefreshTimer.Start();
                try
                {
                    if (_liveConnTimer != null && !_liveConnTimer.IsEnabled && ChkAutoRefreshConn != null && ChkAutoRefreshConn.IsChecked == true)
                    {
                        _liveConnTimer.Start();
                    }
                }
                catch { }
            }
            catch { }
            // Started without awaiting; RefreshAllAsync reports its own errors on the status line.
            try { _ = RefreshAllAsync(); } catch { }
        }

        public async Task RefreshAllAsync()
        {
            // Returns at once rather than queueing when a refresh is already running, or when the
            // view is inactive or hidden.
            if (_isLoading || !_isActive || !IsVisible) return;
            _isLoading = true;
            try
            {
                SetStatus("Загрузка данных сетевой безопасности…");
                // The loaders run one after another; the shown ones catch their own errors, so a
                // failing loader leaves its part blank or stale and the later ones still run. The
                // summary status at the end replaces any error message a loader wrote earlier.
                await LoadFirewallStatusAsync();
                await LoadFilteringModeAsync();
                await LoadAlertsEnabledStateAsync();
                await LoadRulesAsync();
                await LoadDefenderAsync();
                await LoadBansAsync(silent: true);
                await LoadLiveConnectionsAsync();
                await LoadAccessMatrixAsync();
                SetStatus($"Обновлено в {DateTime.Now:HH:mm:ss} • Матрица: {_allMatrixItems.Count} • Правил: {_allRules.Count} • Соединений: {_allConnections.Count}");
                // The awaits above can take time and Deactivate may run meanwhile, so _isActive
                // and visibility are checked again before the timers restart.
                if (_isActive && IsVisible && !_banTimer.IsEnabled) _banTimer.Start();
                if (_isActive && IsVisible && !_bansRefreshTimer.IsEnabled) _bansRefreshTimer.Start();
            }
            catch (Exception ex) { SetStatus($"Ошибка загрузки: {ex.Message}"); }
            finally { _isLoading = false; }
        }

        private async Task LoadFirewallStatusAsync()
        {
            try
            {
                var status = await _pipeClient.GetFirewallStatusAsync();
                // A null status is treated as the service being unavailable: all three profile
                // badges get the neutral look and a dash.
                if (status is null)
                {
                    TxtFirewallState.Text = "Брандмауэр: нет данных";
                    TxtFirewallDetails.Text = "Служба недоступна — проверьте подключение.";
                    SetProfileBadge(TxtProfileDomain, ProfileDomainBadge, "Доменный", null);
                    SetProfileBadge(TxtProfilePrivate, ProfilePrivateBadge, "Частный", null);
                    SetProfileBadge(TxtProfilePublic, ProfilePublicBadge, "Публичный", null);
                    return;
                }
                // Available is checked first; when the firewall is not available, Enabled is
                // ignored and the state reads as unavailable.
                TxtFirewallState.Text = status.Available
                    ? status.Enabled ? "Брандмауэр: включён" : "Брандмауэр: выключен"
                    : "Брандмауэр: недоступен";
                TxtFirewallDetails.Text = $"Управляемых правил: {status.ManagedRulesCount} • Заблокированных IP: {status.BlockedIpsCount}";

                SetProfileBadge(TxtProfileDomain, ProfileDomainBadge, "Доменный", status.DomainEnabled);
                SetProfileBadge(TxtProfilePrivate, ProfilePrivateBadge, "Частный", status.PrivateEnabled);
                SetProfileBadge(TxtProfilePublic, ProfilePublicBadge, "Публичный", status.PublicEnabled);
            }
            catch (Exception ex)
            {
                TxtFirewallState.Text = "Брандмауэр: ошибка";
                TxtFirewallDetails.Text = ex.Message;
                SetStatus($"Не удалось получить статус брандмауэра: {ex.Message}");
            }
        }

        /// <summary>
        /// A null enabled value shows the title with a dash. Only true gets the first brush; false
        /// and null share the second. If setting the brush throws, the label still falls back to
        /// the dash text.
        /// </summary>
        private static void SetProfileBadge(TextBlock label, Border badge, string title, bool? enabled)
        {
            try
            {
                label.Text = !enabled.HasValue ? $"{title}: —" : $"{title}: {(enabled.Value ? "вкл" : "выкл")}";
                badge.Background = enabled == true
                    ? new SolidColorBrush(Color.FromArgb(32, 16, 124, 065))
                    : new SolidColorBrush(Color.FromArgb(16, 128, 128, 128));
            }
            catch { label.Text = $"{title}: —"; }
        }

        private async Task LoadFilteringModeAsync()
        {
            var mode = Shared.Models.Firewall.FirewallFilteringMode.Normal;
            try
            {
                // On failure the method returns before touching the radio buttons, so they and
                // _currentMode keep their previous values.
                mode = await _pipeClient.GetFirewallFilteringModeAsync();
                _currentMode = mode;
            }
            catch (Exception ex) { SetStatus($"Не удалось получить режим фильтрации: {ex.Message}"); return; }

            // The flag is raised while the radio buttons are set from the service value and is
            // cleared in finally, even if a setter throws.
            _suppressModeEvents = true;
            try
            {
                RbModeNormal.IsChecked = mode == Shared.Models.Firewall.FirewallFilteringMode.Normal;
                RbModeWhitelist.IsChecked = mode == Shared.Models.Firewall.FirewallFilteringMode.Whitelist;
                RbModeKillswitch.IsChecked = mode == Shared.Models.Firewall.FirewallFilteringMode.Killswitch;
            }
            finally { _suppressModeEvents = false; }
        }

        private async Task LoadAlertsEnabledStateAsync()
        {
            // On failure nothing is shown from the service: the alerts checkbox keeps its state
            // and the silent-PID0 state is not requested at all.
            try { _alertsEnabled = await _pipeClient.GetNetworkAlertsEnabledAsync(); }
            catch (Exception ex) { SetStatus($"Не удалось получить состояние интерактивных уведомлений: {ex.Message}"); return; }

            _suppressAlertsToggle = true;
            try
            {
                ChkInteractiveAlerts.IsChecked = _alertsEnabled;
                try
                {
                    // Read inside the same suppressed block; if this request fails, the
                    // silent-PID0 checkbox keeps its current state and no message is shown.
                    var silent = await _pipeClient.GetFirewallSilentPid0Async();
                    ChkSilentPid0.IsChecked = silent;
                }
                catch { }
            }
            catch { }
            finally { _suppressAlertsToggle = false; }
        }

        private async void OnSilentPid0Changed(object sender, RoutedEventArgs e)
        {
            // When this method runs inside RefreshAllAsync, _isLoading is true, so setting the
            // checkbox from the service value is not sent back to the service.
            if (_isLoading) return;
            var silent = ChkSilentPid0.IsChecked == true;
            try
            {
                await _pipeClient.SetFirewallSilentPid0Async(silent);
                SetStatus(silent ? "Тихий режим PID=0 включен (алерты ядра подавлены)." : "Тихий режим PID=0 выключен.");
            }
            catch (Exception ex)
            {
                SetStatus($"Ошибка переключения тихого режима PID=0: {ex.Message}");
            }
        }

        private async void OnInteractiveAlertsChanged(object sender, RoutedEventArgs e)
        {
            if (_suppressAlertsToggle || _isLoading) return;
            var enabled = ChkInteractiveAlerts.IsChecked == true;
            try
            {
                SetStatus(enabled ? "Включение интерактивных уведомлений…" : "Выключение интерактивных уведомлений…");
                // The checkbox has already changed, so _alertsEnabled is updated only after the
                // service confirms. On false or an exception the checkbox is set back to the last
                // confirmed value while _suppressAlertsToggle is raised, so the revert does not
                // run this handler again.
                if (await _pipeClient.SetNetworkAlertsEnabledAsync(enabled))
                {
                    _alertsEnabled = enabled;
                    SetStatus(enabled ? "Интерактивные уведомления включены." : "Интерактивные уведомления выключены.");
                    return;
                }
                _suppressAlertsToggle = true;
                try { ChkInteractiveAlerts.IsChecked = _alertsEnabled; } catch { }
                finally { _suppressAlertsToggle = false; }
                SetStatus("Служба не подтвердила изменение интерактивных уведомлений.");
            }
            catch (Exception ex)
            {
                _suppressAlertsToggle = true;
                try { ChkInteractiveAlerts.IsChecked = _alertsEnabled; } catch { }
                finally { _suppressAlertsToggle = false; }
                SetStatus($"Ошибка переключения интерактивных уведомлений: {ex.Message}");
            }
        }

        /// <summary>
        /// All three conditions must pass: for example, alerts enabled, no window open and two
        /// alerts gives true, while a null or empty alert list gives false even with alerts
        /// enabled.
        /// </summary>
        public static bool ShouldShowAlertWindow(bool alertsEnabled, IReadOnlyList<NetworkConnectionAlertDto>? alerts, bool windowAlreadyOpen)
        {
            if (!alertsEnabled) return false;
            if (windowAlreadyOpen) return false;
            if (alerts == null || alerts.Count == 0) return false;
            return true;
        }

        /// <summary>
        /// A null alert throws ArgumentNullException; null string fields in the alert become empty
        /// strings in the request, and the resolution is copied as given.
        /// </summary>
        public static ResolveNetworkAlertRequest BuildResolveRequest(NetworkConnectionAlertDto alert, NetworkAlertResolution resolution)
        {
            if (alert == null) throw new ArgumentNullException(nameof(alert));
            return new ResolveNetworkAlertRequest
            {
                AlertId = alert.AlertId ?? string.Empty,
                ProcessPath = alert.ProcessPath ?? string.Empty,
                ProcessName = alert.ProcessName ?? string.Empty,
                RemoteAddress = alert.RemoteAddress ?? string.Empty,
                Resolution = resolution
            };
        }

        private async Task LoadRulesAsync()
        {
            try
            {
                var rules = await _pipeClient.GetAllFirewallRulesAsync();
                // A null result keeps the previous _allRules and filter output and only reports on
                // the status line; a non-null result replaces the list, sorted by Name, and
                // reapplies the filter.
                if (rules is not null)
                {
                    _allRules = rules
                        .Select(r => new FirewallRuleRow(r))
                        .OrderBy(r => r.Name)
                        .ToList();
                    ApplyRuleFilter();
                    return;
                }
                SetStatus("Не удалось получить правила брандмауэра (служба занята или недоступна).");
            }
            catch (Exception ex) { SetStatus($"Не удалось загрузить правила брандмауэра: {ex.Message}"); }
        }

        private async Task LoadDefenderAsync()
        {
            try
            {
                var config = await _pipeClient.GetPortDefenderConfigAsync();
                // The error is cleared before the summary is rebuilt, so a successful load
                // replaces an earlier error message.
                _defenderConfig = config;
                _defenderLoadError = null;
                UpdateDefenderConfigurationSummary();

                // With no config the port grid is left as it was; only the text field is reset to
                // a dash.
                if (_defenderConfig is null)
                {
                    TxtDefenderPorts.Text = "—";
                    return;
                }

                // Null ports count as an empty list; duplicates are removed and the rest sorted,
                // so [443, 80, 443] shows as "80, 443" and fills two grid rows.
                var ports = (_defenderConfig.ProtectedPorts ?? new List<int>()).Distinct().OrderBy(p => p).ToList();
                TxtDefenderPorts.Text = ports.Count > 0 ? string.Join(", ", ports) : LocalizationService.Instance["DefenderNoPorts"];

                _defenderPortsCollection.Clear();
                foreach (var port in ports)
                {
                    _defenderPortsCollection.Add(new PortDefenderPortItem(port));
                }
                UpdateDefenderPortsSummary();
            }
            catch (Exception ex)
            {
                // The message is kept in a field so that UpdateDefenderConfigurationSummary, also
                // called after a language change, can show it again.
                _defenderLoadError = ex.Message;
                UpdateDefenderConfigurationSummary();
                TxtDefenderPorts.Text = "—";
                SetLocalizedStatus("DefenderConfigLoadErrorFormat", ex.Message);
            }
        }

        /// <summary>
        /// Priority order: a stored load error comes first, then a missing config, then the config
        /// values. The details line takes, in order, the attempt limit, the window in seconds, the
        /// formatted ban duration and whether private networks are trusted.
        /// </summary>
        private void UpdateDefenderConfigurationSummary()
        {
            var localization = LocalizationService.Instance;
            if (_defenderLoadError is not null)
            {
                TxtDefenderState.Text = localization["DefenderStateError"];
                TxtDefenderDetails.Text = _defenderLoadError;
                return;
            }
            if (_defenderConfig is null)
            {
                TxtDefenderState.Text = localization["DefenderStateMissing"];
                TxtDefenderDetails.Text = localization["DefenderServiceUnavailable"];
                return;
            }
            TxtDefenderState.Text = localization[_defenderConfig.Enabled ? "DefenderStateActive" : "DefenderStateInactive"];
            TxtDefenderDetails.Text = localization.Format("DefenderSummaryFormat",
                _defenderConfig.MaxAttempts,
                _defenderConfig.WindowSeconds,
                FormatBanDuration(_defenderConfig.BanDurationMinutes),
                localization[_defenderConfig.TrustPrivateNetworks ? "DefenderYes" : "DefenderNo"]);
        }
    }
}
