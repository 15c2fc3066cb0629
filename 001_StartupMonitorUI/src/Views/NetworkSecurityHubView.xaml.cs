/*
 * Drives a network-security panel with three areas: firewall rules, active bans, and a
 * port-defender list of protected ports. All three are read from and written back through the
 * shared _pipeClient. Rule rows are kept in _allRules and narrowed by ApplyRuleFilter using the
 * current _activeFilter and _searchText, and each successful rule create, edit, delete or
 * one-click block re-runs LoadRulesAsync. Port-defender add, edit and delete fetch the current
 * config, change it with ApplyDefenderPortChange and save it, updating local state only after the
 * save succeeds. Most handlers catch errors and report them through SetStatus or
 * SetLocalizedStatus instead of letting them escape.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;
using StartupMonitor.Shared.Models.Firewall;
using StartupMonitor.UI.Services;
using StartupMonitor.UI.Models;
using StartupMonitor.UI.Views.Dialogs;

namespace StartupMonitor.UI.Views
{
    public partial class NetworkSecurityHubView : UserControl
    {
        // --- BAN FORMAT HELPER ---
        private static string FormatBanDuration(int minutes)
        {
            // Zero or negative minutes means a permanent ban. Below 1440, one day, the text shows
            // minutes; otherwise it shows whole days by integer division, so 2000 minutes reads as
            // 1 day and 2880 as 2.
            if (minutes <= 0) return StartupMonitor.UI.Services.LocalizationService.Instance["BanPermanent"];
            if (minutes < 1440) return StartupMonitor.UI.Services.LocalizationService.Instance.Format("DefenderMinutesFormat", minutes);
            return StartupMonitor.UI.Services.LocalizationService.Instance.Format("DefenderDaysFormat", minutes / 1440);
        }

        // --- BANS LOGIC ---
        private async Task LoadBansAsync(bool silent)
        {
            try
            {
                // When silent is true the start and end status messages are skipped, but load
                // errors are still reported in the catch.
                if (!silent) SetStatus("Загрузка активных банов…");
                // A null reply from the pipe becomes an empty list, so the grid, the count and the
                // empty panel still update and show zero bans.
                var dtos = await _pipeClient.GetActiveBansAsync() ?? new List<ActiveBanDto>();
                // Newest bans come first. Each row's countdown is computed once here so it shows a
                // value before RefreshBanCountdowns next runs.
                _banRows = dtos.OrderByDescending(b => b.BannedAtUtc).Select(b => { var r = new BanRow(b); r.RefreshCountdown(); return r; }).ToList();
                
                GridBans.ItemsSource = _banRows;
                TxtBansCount.Text = $"Активных банов: {_banRows.Count}";
                PanelBansEmpty.Visibility = _banRows.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
                
                if (!silent) SetStatus($"Загружено банов: {_banRows.Count}.");
            }
            catch (Exception ex) { SetStatus("Не удалось загрузить активные баны: " + ex.Message); }
        }

        /// <summary>
        /// Recomputes the remaining time on the rows already bound to GridBans without asking the
        /// service again. Any exception is swallowed, so no status message appears.
        /// </summary>
        private void RefreshBanCountdowns()
        {
            try
            {
                foreach (var row in _banRows)
                    row.RefreshCountdown();
            }
            catch { }
        }

        // --- ТАБ ПРАВИЛ: Поиск, Фильтрация, CRUD ---
        private void ApplyRuleFilter()
        {
            try
            {
                // The query is normalised once: null is read as empty, then it is trimmed and
                // lowercased invariantly. This matches the per-field ToLowerInvariant below, so
                // the search ignores case.
                var query = (_searchText ?? string.Empty).Trim().ToLowerInvariant();
                var filtered = _allRules.Where(r =>
                {
                    // 1. Direction / Action Filter
                    switch (_activeFilter)
                    {
                        // The Inbound and Outbound filters also keep rules whose direction is
                        // Both. RuleFilter.All, or any value without a case, applies no direction
                        // or action limit.
                        case RuleFilter.Inbound:
                            if (r.Direction != FirewallDirection.Inbound && r.Direction != FirewallDirection.Both) return false;
                            break;
                        case RuleFilter.Outbound:
                            if (r.Direction != FirewallDirection.Outbound && r.Direction != FirewallDirection.Both) return false;
                            break;
                        case RuleFilter.Blocking:
                            if (r.Action != FirewallAction.Block) return false;
                            break;
                        case RuleFilter.Managed:
                            if (!r.IsManaged) return false;
                            break;
                    }

                    // 2. Text Search
                    if (string.IsNullOrEmpty(query)) return true;
                    // A rule matches when the query is a substring of any of six text fields, with
                    // null fields read as empty. For example "443" matches a rule whose LocalPorts
                    // is "80,443".
                    return (r.Name ?? string.Empty).ToLowerInvariant().Contains(query) ||
                           (r.LocalPorts ?? string.Empty).ToLowerInvariant().Contains(query) ||
                           (r.RemotePorts ?? string.Empty).ToLowerInvariant().Contains(query) ||
                           (r.RemoteAddresses ?? string.Empty).ToLowerInvariant().Contains(query) ||
                           (r.ApplicationPath ?? string.Empty).ToLowerInvariant().Contains(query) ||
                           (r.Description ?? string.Empty).ToLowerInvariant().Contains(query);
                }).ToList();

                // A new list is assigned each time. Only the grid's source is replaced; _allRules
                // is left unchanged.
                GridRules.ItemsSource = filtered;
                PanelRulesEmpty.Visibility = filtered.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
            }
            catch (Exception ex) { SetStatus("Ошибка фильтрации правил: " + ex.Message); }
        }

        private void OnRuleSearchTextChanged(object sender, TextChangedEventArgs e)
        {
            try
            {
                _searchText = TxtRuleSearch.Text ?? string.Empty;
                ApplyRuleFilter();
            }
            catch (Exception ex) { SetStatus("Ошибка поиска: " + ex.Message); }
        }

        private void OnRuleFilterChecked(object sender, RoutedEventArgs e)
        {
            try
            {
                // A sender other than the four named filter buttons, such as the "all" option,
                // selects RuleFilter.All.
                if (sender == FilterInbound) _activeFilter = RuleFilter.Inbound;
                else if (sender == FilterOutbound) _activeFilter = RuleFilter.Outbound;
                else if (sender == FilterBlocking) _activeFilter = RuleFilter.Blocking;
                else if (sender == FilterManaged) _activeFilter = RuleFilter.Managed;
                else _activeFilter = RuleFilter.All;

                // GridRules can be null if a filter button raises Checked while the view is still
                // being built. In that case the filter is only stored and applied later.
                if (GridRules != null)
                    ApplyRuleFilter();
            }
            catch (Exception ex) { SetStatus("Ошибка переключения фильтра: " + ex.Message); }
        }

        // ★ КНОПКА ПЕРЕКЛЮЧЕНИЯ РЕЖИМА ФИЛЬТРАЦИИ ★
        private async void OnFilteringModeChecked(object sender, RoutedEventArgs e)
        {
            // Ignored while _suppressModeEvents or _isLoading is set, so code that sets the mode
            // buttons itself does not send a mode change back to the service.
            if (_suppressModeEvents || _isLoading) return;

            // Any sender other than the whitelist or killswitch button means the allow-all
            // blacklist mode.
            FirewallFilteringMode target = FirewallFilteringMode.BlacklistAllowAll;
            try
            {
                if (sender == RbModeWhitelist) target = FirewallFilteringMode.WhitelistOnly;
                else if (sender == RbModeKillswitch) target = FirewallFilteringMode.KillswitchAllBlock;

                // Killswitch needs confirmation, with No as the default. Declining reloads the
                // mode so the radio buttons return to the mode actually in force.
                if (target == FirewallFilteringMode.KillswitchAllBlock)
                {
                    var confirm = MessageBox.Show(Window.GetWindow(this),
                        LocalizationService.Instance.NetKillswitchConfirmMsg,
                        LocalizationService.Instance.NetKillswitchConfirmTitle,
                        MessageBoxButton.YesNo, MessageBoxImage.Warning, MessageBoxResult.No);
                    if (confirm != MessageBoxResult.Yes)
                    {
                        await LoadFilteringModeAsync();
                        return;
                    }
                }

                SetStatus("Переключение режима фильтрации…");
                var result = await _pipeClient.SetFirewallFilteringModeAsync(target);
                // _currentMode changes only after the service reports success; firewall status is
                // then reloaded.
                if (result != null && result.Success)
                {
                    _currentMode = target;
                    SetStatus(result.Message);
                    await LoadFirewallStatusAsync();
                }
                else
                {
                    // On failure or a null reply a local message is used, and the mode is read
                    // again so the buttons do not show a mode that was never applied.
                    SetStatus(result?.Message ?? "Не удалось переключить режим фильтрации.");
                    await LoadFilteringModeAsync();
                }
            }
            catch (Exception ex)
            {
                SetStatus("Ошибка переключения режима фильтрации: " + ex.Message);
                // The reload in the error path is guarded on its own so a second failure cannot
                // leave this async void handler, where it would go to the dispatcher unhandled.
                try { await LoadFilteringModeAsync(); } catch { }
            }
        }

        // ★ УДАЛЕНИЕ ПРАВИЛА ★
        private async void OnDeleteRuleClick(object sender, RoutedEventArgs e)
        {
            try
            {
                // Only a FirewallRuleRow selection can be deleted. With nothing selected the user
                // gets a prompt in the status line.
                if (GridRules.SelectedItem is not FirewallRuleRow row)
                {
                    SetStatus("Выберите правило для удаления.");
                    return;
                }

                var confirm = MessageBox.Show(Window.GetWindow(this),
                    LocalizationService.Instance.GetNetDeleteRuleConfirm(row.Name, row.Direction),
                    LocalizationService.Instance.NetDeleteRuleConfirmTitle,
                    MessageBoxButton.YesNo, MessageBoxImage.Warning, MessageBoxResult.No);

                if (confirm != MessageBoxResult.Yes) return;

                SetStatus($"Удаление правила «{row.Name}»…");
                // Deletion is keyed by name and direction, the same pair shown in the confirmation
                // text.
                var result = await _pipeClient.DeleteFirewallRuleAsync(row.Name, row.Direction);
                if (result != null && result.Success)
                {
                    SetStatus(result.Message);
                    // The list is reloaded only after success, so a failed delete leaves the grid
                    // as it was.
                    await LoadRulesAsync();
                }
                else
                {
                    SetStatus(result?.Message ?? $"Не удалось удалить правило «{row.Name}».");
                }
            }
            catch (Exception ex) { SetStatus("Ошибка удаления правила: " + ex.Message); }
        }

        // ★ ДИАЛОГ СОЗДАНИЯ/РЕДАКТИРОВАНИЯ ПРАВИЛА ★
        private void OnCreateRuleClick(object sender, RoutedEventArgs e)
        {
            try
            {
                // A null existing row opens the editor for a new rule; TryCreateEditor then passes
                // a null DTO.
                OpenRuleEditor(existing: null);
            }
            catch (Exception ex) { SetStatus("Не удалось открыть редактор правил: " + ex.Message); }
        }

        private void OnEditRuleClick(object sender, RoutedEventArgs e)
        {
            try
            {
                if (GridRules.SelectedItem is not FirewallRuleRow row)
                {
                    SetStatus("Выберите правило для редактирования.");
                    return;
                }
                OpenRuleEditor(existing: row);
            }
            catch (Exception ex) { SetStatus("Не удалось открыть редактор правил: " + ex.Message); }
        }

        private async void OnRuleGridDoubleClick(object sender, MouseButtonEventArgs e)
        {
            try
            {
                // The double-click opens the editor only when a rule row is selected; otherwise
                // nothing happens.
                if (GridRules.SelectedItem is FirewallRuleRow row)
                    OpenRuleEditor(existing: row);
                await Task.CompletedTask;
            }
            catch (Exception ex) { SetStatus("Не удалось открыть редактор правил: " + ex.Message); }
        }

        /// <summary>Открывает типизированный редактор правил (FirewallRuleEditWindow), дыбатая через Reflection.</summary>
        private async void OpenRuleEditor(FirewallRuleRow? existing)
        {
            try
            {
                // The editor type is found by name at run time. If it cannot be found, the user
                // gets a status message instead of an exception.
                var editorType = FindType("StartupMonitor.UI.Views.Dialogs.FirewallRuleEditWindow");
                if (editorType == null)
                {
                    SetStatus("Окно редактирования правил (FirewallRuleEditWindow) пока недоступно.");
                    return;
                }

                var owner = Window.GetWindow(this);
                // The created object is cast to Window, so an instance of any other type is
                // handled like a failed construction.
                var window = TryCreateEditor(editorType, existing) as Window;
                if (window == null) { SetStatus("Не удалось создать окно редактирования правил (несовместимый конструктор)."); return; }
                // Owner is set only when a host window exists and is not the editor itself,
                // because a window cannot own itself.
                if (owner != null && !ReferenceEquals(owner, window))
                    window.Owner = owner;

                // ShowDialog blocks until the editor closes. Only a true result reloads the rules,
                // so cancelling leaves the grid unchanged.
                var ok = window.ShowDialog() == true;
                if (ok) await LoadRulesAsync();
            }
            catch (Exception ex) { SetStatus("Не удалось открыть редактор правил: " + ex.Message); }
        }

        /// <summary>
        /// First tries an assembly-qualified lookup in StartupMonitor.UI, then scans every loaded
        /// assembly. Errors from any single assembly are skipped, and null means no assembly has
        /// the type.
        /// </summary>
        private static Type? FindType(string fullName)
        {
            try
            {
                var t = Type.GetType(fullName + ", StartupMonitor.UI");
                if (t != null) return t;
                foreach (var asm in AppDomain.CurrentDomain.GetAssemblies())
                {
                    try { t = asm.GetType(fullName); if (t != null) return t; } catch { }
                }
            }
            catch { }
            return null;
        }

        private object? TryCreateEditor(Type editorType, FirewallRuleRow? existing)
        {
            var dtoCopy = existing?.ToDtoCopy();
            // Constructors are tried from most to least specific: (PipeClient, FirewallRuleDto),
            // then (PipeClient), then none. When a constructor is absent, GetConstructor returns
            // null, the factory yields null and the next factory runs.
            var factories = new Func<object?>[]
            {
                () => { var c = editorType.GetConstructor(new[] { typeof(PipeClient), typeof(FirewallRuleDto) }); return c?.Invoke(new object?[] { _pipeClient, dtoCopy }); },
                () => { var c = editorType.GetConstructor(new[] { typeof(PipeClient) }); return c?.Invoke(new object[] { _pipeClient }); },
                () => { var c = editorType.GetConstructor(Type.EmptyTypes); return c?.Invoke(Array.Empty<object>()); }
            };
            foreach (var factory in factories)
            {
                try
                {
                    var inst = factory();
                    if (inst != null) return inst;
                }
                catch (MissingMethodException) { continue; }
                catch (System.Reflection.TargetInvocationException tie)
                {
                    // If a constructor that was found throws, the search stops and the inner
                    // message is reported. The editor is not retried with fewer arguments.
                    SetStatus("Ошибка создания редактора правил: " + (tie.InnerException?.Message ?? tie.Message));
                    break;
                }
                catch { continue; }
            }
            // Null means either no factory produced an instance or a constructor threw.
            return null;
        }

        private async void OnRefreshRulesClick(object sender, RoutedEventArgs e)
        {
            try
            {
                SetStatus("Обновление правил…");
                await LoadRulesAsync();
                // The count comes from _allRules, the unfiltered list, not from the rows the grid
                // currently shows.
                SetStatus($"Загружено правил: {_allRules.Count}.");
            }
            catch (Exception ex) { SetStatus("Ошибка обновления правил: " + ex.Message); }
        }

        // ★ АНТИ-ТЕЛЕМЕТРИЯ 1-КЛИК ★
        private async void OnAntiTelemetryClick(object sender, RoutedEventArgs e)
        {
            try
            {
                var confirm = MessageBox.Show(Window.GetWindow(this),
                    "Создать исходящее блокирующее правило «StartupMonitor Anti-Telemetry» для известных телеметрических диапазонов Microsoft?",
                    "Анти-телеметрия (1 клик)",
                    MessageBoxButton.YesNo, MessageBoxImage.Question, MessageBoxResult.No);
                if (confirm != MessageBoxResult.Yes) return;

                SetStatus("Применение анти-телеметрических правил…");
                // Builds one outbound block rule for any protocol and all three profiles.
                // IsManaged is set, which is the flag the Managed filter checks.
                var rule = new FirewallRuleDto
                {
                    Name = "StartupMonitor Anti-Telemetry (1-клик)",
                    Description = "Блокировка исходящей телеметрии Microsoft. Создано Центром сетевой безопасности.",
                    Direction = FirewallDirection.Outbound,
                    Action = FirewallAction.Block,
                    Protocol = FirewallProtocol.Any,
                    LocalPorts = string.Empty,
                    // Основные телеметрические IP-блоки Microsoft (CIDR):
                    RemoteAddresses = "134.170.0.0/16, 157.56.0.0/14, 207.46.0.0/16, 65.52.0.0/14",
                    Enabled = true,
                    Profiles = FirewallProfile.Domain | FirewallProfile.Private | FirewallProfile.Public,
                    Grouping = "StartupMonitor",
                    IsManaged = true
                };

                var result = await _pipeClient.CreateOrUpdateFirewallRuleAsync(rule);
                // The rules grid is reloaded only when the service reports success; otherwise only
                // the message is shown.
                if (result != null && result.Success)
                {
                    SetStatus(result.Message);
                    await LoadRulesAsync();
                }
                else
                {
                    SetStatus(result?.Message ?? "Не удалось создать анти-телеметрические правила.");
                }
            }
            catch (Exception ex) { SetStatus("Ошибка анти-телеметрии: " + ex.Message); }
        }

        // --- ОБЩИЕ КОНТРОЛЫ ---
        private async void OnRefreshStatusClick(object sender, RoutedEventArgs e)
        {
            try { await RefreshAllAsync(); }
            catch (Exception ex) { SetStatus("Ошибка обновления: " + ex.Message); }
        }

        private void OnConfigureDefenderClick(object sender, RoutedEventArgs e)
        {
            try
            {
                // Window.GetWindow returns null when the view has no host window, so Owner is
                // assigned only when a parent exists.
                Window parent = Window.GetWindow(this);
                PortDefenderConfigWindow dialog = new(_pipeClient, null);
                if (parent is not null) dialog.Owner = parent;
                if (dialog.ShowDialog() == true)
                {
                    SetLocalizedStatus("DefenderConfigSaved");
                    // After the dialog saves, the defender summary is loaded again.
                    LoadDefenderAsync();
                }
            }
            catch (Exception ex)
            {
                SetLocalizedStatus("DefenderOpenErrorFormat", ex.Message);
            }
        }

        private async void OnRefreshDefenderClick(object sender, RoutedEventArgs e)
        {
            try
            {
                await LoadDefenderAsync();
                SetLocalizedStatus("DefenderSummaryRefreshed");
            }
            catch (Exception ex)
            {
                SetLocalizedStatus("DefenderRefreshErrorFormat", ex.Message);
            }
        }

        private async void OnAddDefenderPortClick(object sender, RoutedEventArgs e)
        {
            try
            {
                Window parent = Window.GetWindow(this);
                // The ports already listed are handed to the dialog. ApplyDefenderPortChange
                // checks for duplicates again against the freshly fetched config.
                var existingPorts = _defenderPortsCollection.Select(p => p.Port);
                var portEditWin = new PortDefenderPortEditWindow(null, existingPorts);
                if (parent is not null) portEditWin.Owner = parent;

                if (portEditWin.ShowDialog() == true)
                {
                    // ResultPort is read only after a true dialog result. Passing a null old port
                    // marks this as an addition.
                    int newPort = portEditWin.ResultPort;
                    await AddOrUpdateDefenderPortAsync(newPort, null);
                }
            }
            catch (Exception ex)
            {
                SetLocalizedStatus("DefenderPortAddErrorFormat", ex.Message);
            }
        }

        private async void OnEditDefenderPortClick(object sender, RoutedEventArgs e)
        {
            // The toolbar edit acts on the grid selection, while the row button below takes its
            // item from the button's DataContext. Both end in EditDefenderPortItemAsync.
            if (GridDefenderProtectedPorts.SelectedItem is PortDefenderPortItem selected)
            {
                await EditDefenderPortItemAsync(selected);
            }
            else
            {
                SetLocalizedStatus("DefenderSelectEdit");
            }
        }

        private async void OnRowEditDefenderPortClick(object sender, RoutedEventArgs e)
        {
            if (sender is FrameworkElement element && element.DataContext is PortDefenderPortItem item)
            {
                await EditDefenderPortItemAsync(item);
            }
        }

        private async Task EditDefenderPortItemAsync(PortDefenderPortItem item)
        {
            try
            {
                Window parent = Window.GetWindow(this);
                var existingPorts = _defenderPortsCollection.Select(p => p.Port);
                var portEditWin = new PortDefenderPortEditWindow(item.Port, existingPorts);
                if (parent is not null) portEditWin.Owner = parent;

                // Nothing is saved when the dialog returns the same port, since moving a port onto
                // itself would change nothing.
                if (portEditWin.ShowDialog() == true && portEditWin.ResultPort != item.Port)
                {
                    int newPort = portEditWin.ResultPort;
                    await AddOrUpdateDefenderPortAsync(newPort, item.Port);
                }
            }
            catch (Exception ex)
            {
                SetLocalizedStatus("DefenderPortEditErrorFormat", ex.Message);
            }
        }

        private async void OnDeleteDefenderPortClick(object sender, RoutedEventArgs e)
        {
            if (GridDefenderProtectedPorts.SelectedItem is PortDefenderPortItem selected)
            {
                await DeleteDefenderPortItemAsync(selected);
            }
            else
            {
                SetLocalizedStatus("DefenderSelectDelete");
            }
        }

        private async void OnRowDeleteDefenderPortClick(object sender, RoutedEventArgs e)
        {
            if (sender is FrameworkElement element && element.DataContext is PortDefenderPortItem item)
            {
                await DeleteDefenderPortItemAsync(item);
            }
        }

        private async Task DeleteDefenderPortItemAsync(PortDefenderPortItem item)
        {
            try
            {
                // The config is fetched fresh rather than taken from _defenderConfig. A null reply
                // becomes an exception with a localised message, which the catch below reports.
                PortDefenderConfigDto config = await _pipeClient.GetPortDefenderConfigAsync() 
                    ?? throw new InvalidOperationException(StartupMonitor.UI.Services.LocalizationService.Instance["DefenderConfigUnavailable"]);

                int portToRemove = item.Port;
                string serviceName = item.ServiceName;

                // A null new port means removal: the port leaves ProtectedPorts and every rule
                // bound to it is deleted.
                ApplyDefenderPortChange(config, portToRemove, null);

                FirewallOperationResult result = await _pipeClient.SetPortDefenderConfigAsync(config);
                // Local state changes only after a successful save. The stored config is replaced
                // and the row is removed from the collection directly, with no full reload.
                if (result.Success)
                {
                    _defenderConfig = config;
                    _defenderPortsCollection.Remove(item);
                    UpdateDefenderPortsSummary();
                    SetLocalizedStatus("DefenderPortRemovedFormat", portToRemove, serviceName);
                }
                else
                {
                    SetLocalizedStatus("DefenderPortRemoveFailedFormat", portToRemove, result.Message);
                }
            }
            catch (Exception ex)
            {
                SetLocalizedStatus("DefenderPortDeleteErrorFormat", ex.Message);
            }
        }

        /// <summary>
        /// Unlike delete, this method has no catch, so its callers report its errors, including
        /// duplicate-port and range errors from ApplyDefenderPortChange. After a successful save
        /// the whole defender view is reloaded.
        /// </summary>
        private async Task AddOrUpdateDefenderPortAsync(int newPort, int? oldPort)
        {
            PortDefenderConfigDto config = await _pipeClient.GetPortDefenderConfigAsync() ?? throw new InvalidOperationException(StartupMonitor.UI.Services.LocalizationService.Instance["DefenderConfigUnavailable"]);
            ApplyDefenderPortChange(config, oldPort, newPort);

            FirewallOperationResult result = await _pipeClient.SetPortDefenderConfigAsync(config);
            if (result.Success)
            {
                _defenderConfig = config;
                await LoadDefenderAsync();
                if (oldPort.HasValue)
                    SetLocalizedStatus("DefenderPortMovedFormat", oldPort.Value, newPort);
                else
                    SetLocalizedStatus("DefenderPortAddedFormat", newPort);
            }
            else
            {
                SetLocalizedStatus("DefenderPortsSaveFailedFormat", result.Message);
            }
        }

        /// <summary>
        /// Changes config in place to add, remove or move one protected port, keeping the rules
        /// bound to that port in step. At least one port must be given, and each given port must be
        /// between 1 and 65535.
        /// </summary>
        internal static void ApplyDefenderPortChange(
            PortDefenderConfigDto config,
            int? oldPort,
            int? newPort)
        {
            ArgumentNullException.ThrowIfNull(config);
            if (oldPort == null && newPort == null)
                throw new ArgumentException("Для изменения требуется прежний или новый номер порта.");
            // A null int? does not match the pattern, so an absent port passes; 0 or 70000 throws.
            if (oldPort is < 1 or > 65_535) throw new ArgumentOutOfRangeException(nameof(oldPort));
            if (newPort is < 1 or > 65_535) throw new ArgumentOutOfRangeException(nameof(newPort));

            // Null lists are replaced with empty ones so the rest of the method never meets null.
            config.ProtectedPorts ??= new List<int>();
            config.Rules ??= new List<PortDefenderRuleConfig>();
            // The HashSet also collapses any duplicate entries already in the config.
            var ports = new HashSet<int>(config.ProtectedPorts);

            // A new port is rejected if it is already protected or used by a rule, unless it
            // equals oldPort. Moving 8080 to 8080 passes, but moving 8080 to 443 throws when 443
            // is protected.
            if (newPort is { } candidate && candidate != oldPort &&
                (ports.Contains(candidate) || config.Rules.Any(rule => rule.LocalPort == candidate)))
            {
                throw new InvalidOperationException(LocalizationService.Instance.Format("DefenderDuplicatePortFormat", candidate));
            }

            if (oldPort is { } oldValue)
            {
                ports.Remove(oldValue);
                if (newPort is { } replacement)
                {
                    // A move rewrites LocalPort on every rule bound to the old port; with old 8080
                    // and new 9090, rules on 8080 end up on 9090.
                    foreach (PortDefenderRuleConfig rule in config.Rules.Where(rule => rule.LocalPort == oldValue))
                        rule.LocalPort = replacement;
                }
                else
                {
                    // Removal deletes the rules on that port as well as the port itself.
                    config.Rules.RemoveAll(rule => rule.LocalPort == oldValue);
                }
            }

            if (newPort is { } newValue) ports.Add(newValue);
            // The ports are written back sorted ascending; {443, 22, 8080} becomes [22, 443,
            // 8080].
            config.ProtectedPorts = ports.OrderBy(port => port).ToList();
        }

        private async void OnGridDefenderPortsMouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            if (GridDefenderProtectedPorts.SelectedItem is PortDefenderPortItem selected)
            {
                await EditDefenderPortItemAsync(selected);
            }
        }

        private async void OnGridDefenderPortsKeyDown(object sender, KeyEventArgs e)
        {
            // Only the Delete key with a port row selected starts a removal.
            if (e.Key == Key.Delete)
            {
                if (GridDefenderProtectedPorts.SelectedItem is PortDefenderPortItem selected)
                {
                    await DeleteDefenderPortItemAsync(selected);
                    e.Handled = true;
                }
            }
        }
    }
}
