/*
 * Drives the network hub's bans, live connections, rule backups, security presets and timeline
 * window. Its handlers talk to the service through _pipeClient, report through SetStatus and catch
 * their own exceptions. LoadLiveConnectionsAsync fetches sockets, builds a set of blocked
 * addresses from active bans and Block rules in _allRules, and labels and sorts the rows into
 * _allConnections. ApplyConnFilter then projects those rows onto the grid, using _activeConnFilter
 * and _connSearchText, which the search box and radio buttons update. Export and import move a
 * FirewallBackupDto between the service and a JSON file through the static serialization helpers.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Win32;
using StartupMonitor.Shared.Models.Firewall;
using StartupMonitor.Shared.Models;
using StartupMonitor.UI.Services;
using StartupMonitor.UI.Models;
using StartupMonitor.UI.Views.Dialogs;
using System.IO;
using System.Text.Json;

namespace StartupMonitor.UI.Views;

public partial class NetworkSecurityHubView : UserControl
{
    // ======================== Port Defender ========================

    private void UpdateDefenderPortsSummary()
    {
        // The badge counts entries in the collection, and the list below is not deduplicated, so a
        // port added twice is counted and shown twice.
        TxtDefenderPortsCountBadge.Text = LocalizationService.Instance.Format("DefenderPortsCountFormat", _defenderPortsCollection.Count);
        
        // Ports are sorted ascending, so entries 443, 22, 80 show as "22, 80, 443"; an empty
        // collection shows the localized DefenderNoPorts text instead.
        List<int> portsList = _defenderPortsCollection.Select(p => p.Port).OrderBy(p => p).ToList();
        TxtDefenderPorts.Text = portsList.Count > 0 
            ? string.Join(", ", portsList) 
            : LocalizationService.Instance["DefenderNoPorts"];
    }

    private async void OnRefreshBansClick(object sender, RoutedEventArgs e)
    {
        // An exception escaping an async void handler is raised on the dispatcher, so the await is
        // wrapped and any failure goes to the status bar.
        try
        {
            // Manual refresh reports its progress (silent: false), while the handlers that change
            // bans pass true to keep their own result message.
            await LoadBansAsync(silent: false);
        }
        catch (Exception ex)
        {
            SetStatus($"Ошибка обновления банов: {ex.Message}");
        }
    }

    private async void OnUnblockIpClick(object sender, RoutedEventArgs e)
    {
        try
        {
            // The as-cast yields null both when nothing is selected and when the selected item is
            // not a BanRow, and both cases stop here.
            var selected = GridBans.SelectedItem as BanRow;
            if (selected == null)
            {
                SetStatus("Выберите IP для разблокировки.");
                return;
            }

            SetStatus($"Разблокировка {selected.Ip}…");
            // The address is unblocked for both directions at once.
            var result = await _pipeClient.UnblockIpAsync(selected.Ip, FirewallDirection.Both);
            // A null result counts as failure. Only on success is the list reloaded, and it is
            // reloaded silently so the service's message stays in the status bar.
            if (result?.Success == true)
            {
                SetStatus(result.Message);
                await LoadBansAsync(silent: true);
            }
            else
            {
                // Used when the service sent no result or a result without a message.
                SetStatus(result?.Message ?? $"Не удалось разблокировать {selected.Ip}.");
            }
        }
        catch (Exception ex)
        {
            SetStatus($"Ошибка разблокировки IP: {ex.Message}");
        }
    }

    private async void OnClearBansClick(object sender, RoutedEventArgs e)
    {
        try
        {
            // The check uses the locally loaded _banRows, so the prompt only appears when the last
            // load found at least one ban.
            if (_banRows.Count == 0)
            {
                SetStatus("Активных банов нет — сбрасывать нечего.");
                return;
            }

            // No is the default button, so pressing Enter dismisses the prompt without clearing
            // anything.
            var confirm = MessageBox.Show(
                Window.GetWindow(this),
                LocalizationService.Instance.GetNetClearBansConfirm(_banRows.Count),
                LocalizationService.Instance.NetClearBansConfirmTitle,
                MessageBoxButton.YesNo,
                MessageBoxImage.Warning,
                MessageBoxResult.No);
            if (confirm != MessageBoxResult.Yes)
            {
                return;
            }

            SetStatus("Сброс всех банов…");
            // The service answers with a bool. The list is reloaded in both cases so the grid
            // shows what the service actually holds.
            var cleared = await _pipeClient.ClearAllBansAsync();
            SetStatus(cleared
                ? "Все баны сняты."
                : "Служба не подтвердила сброс банов.");
            await LoadBansAsync(silent: true);
        }
        catch (Exception ex)
        {
            SetStatus($"Ошибка сброса банов: {ex.Message}");
        }
    }

    // ======================== Live Connections ========================

    private async Task LoadLiveConnectionsAsync()
    {
        // _isLoadingConn stops overlapping loads, for example a timer tick during a manual
        // refresh. Loading is also skipped while the tab is inactive or hidden.
        if (_isLoadingConn || !_isActive || !this.IsVisible)
        {
            return;
        }

        _isLoadingConn = true;
        try
        {
            var profileSockets = await _pipeClient.GetProcessNetworkConnectionsAsync(-1);
            // A null reply from the service is treated as no sockets rather than as an error.
            var sockets = profileSockets ?? new List<StartupMonitor.Shared.Models.ProcessNetworkSocket>();

            // The comparison ignores case, so IPv6 addresses match whether their hex digits are
            // upper or lower case.
            var blocked = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            // 1. Источник истины: активные баны (грузим сырой список напрямую)
            try
            {
                // A null ban list becomes empty, and blank or padded IPs are trimmed or skipped
                // before they go into the set.
                var activeBans = await _pipeClient.GetActiveBansAsync() ?? new List<ActiveBanDto>();
                foreach (var ban in activeBans)
                {
                    var ip = (ban.Ip ?? string.Empty).Trim();
                    if (!string.IsNullOrWhiteSpace(ip))
                    {
                        blocked.Add(ip);
                    }
                }
            }
            catch
            {
                // если таблица банов недоступна — падаем обратно на парсинг правил
            }

            // 2. Запасной источник: парсинг RemoteAddresses вручную
            try
            {
                foreach (var row in _allRules)
                {
                    if (row.Action == FirewallAction.Block)
                    {
                        var remoteAddrs = row.RemoteAddresses ?? string.Empty;
                        var parts = remoteAddrs.Split(new[] { ',', ';' }, StringSplitOptions.RemoveEmptyEntries);
                        foreach (var part in parts)
                        {
                            var trimmed = part.Trim();
                            if (!string.IsNullOrWhiteSpace(trimmed) && trimmed != "*" && !trimmed.Equals("Any", StringComparison.OrdinalIgnoreCase))
                            {
                                blocked.Add(trimmed);
                            }
                        }
                    }
                }
            }
            catch
            {
            }

            // The set is stored in the field before the visibility re-check below, so it is
            // updated even when the rows are then discarded.
            _blockedIps = blocked;

            var rows = new List<LiveConnectionRow>(sockets.Count);
            foreach (var s in sockets)
            {
                // Null socket entries are skipped without producing a row.
                if (s == null) continue;

                try
                {
                    var remoteAddr = (s.RemoteAddress ?? string.Empty).Trim();
                    // An empty remote address is never marked blocked. Otherwise a match is either
                    // an exact set hit or a rule entry that matches once its mask is stripped.
                    bool isBlocked = !string.IsNullOrWhiteSpace(remoteAddr) && (blocked.Contains(remoteAddr) || IsIpCoveredByBlockRules(remoteAddr));
                    var status = isBlocked ? "🚫 Заблокирован" : "🟢 Разрешено";
                    rows.Add(new LiveConnectionRow(s, status));
                }
                catch
                {
                    // пропускаем сломанную строку, чтобы таблица оставалась живой
                }
            }

            // The user may have left the tab during the awaits above, so the rows are dropped
            // rather than pushed into a hidden grid.
            if (!_isActive || !this.IsVisible)
            {
                return;
            }

            // Rows are sorted by process name and then remote address, and ApplyConnFilter keeps
            // this order because Where preserves it.
            _allConnections = rows
                .OrderBy(r => r.ProcessName)
                .ThenBy(r => r.RemoteAddress)
                .ToList();

            // The timeline update is awaited before the grid is refiltered.
            await UpdateTimelineDataAsync(false);
            ApplyConnFilter();
        }
        catch (Exception ex)
        {
            SetStatus($"Не удалось загрузить соединения: {ex.Message}");
        }
        finally
        {
            // The flag is cleared even after an exception or the early return above, so later
            // loads are not blocked forever.
            _isLoadingConn = false;
        }
    }

    /// <summary>
    /// True when any Block rule's RemoteAddresses list has an entry whose address, before any
    /// "/mask" suffix, equals the IP, compared case-insensitively. Rule parsing errors give false,
    /// not an exception.
    /// </summary>
    private bool IsIpCoveredByBlockRules(string ip)
    {
        try
        {
            foreach (var row in _allRules)
            {
                if (row.Action == FirewallAction.Block)
                {
                    var remoteAddrs = row.RemoteAddresses ?? string.Empty;
                    var parts = remoteAddrs.Split(new[] { ',', ';' }, StringSplitOptions.RemoveEmptyEntries);
                    if (parts.Any(p => p.Trim().Split('/')[0].Equals(ip, StringComparison.OrdinalIgnoreCase)))
                    {
                        return true;
                    }
                }
            }
        }
        catch
        {
            // ignore
        }

        return false;
    }

    private void ApplyConnFilter()
    {
        try
        {
            // The query is trimmed and lower-cased once here, so MatchesConnFilter compares
            // against lower-cased fields. An empty query applies only the type filter.
            var query = (_connSearchText ?? string.Empty).Trim().ToLowerInvariant();

            var filtered = _allConnections.Where(row => MatchesConnFilter(row, query)).ToList();
            // A fresh list is assigned on every call, so the grid rebinds instead of tracking
            // changes.
            GridLiveConnections.ItemsSource = filtered;

            // The empty-state panel follows the filtered result, so it also appears when
            // connections exist but none match the search.
            PanelConnEmpty.Visibility = filtered.Count == 0 ? Visibility.Visible : Visibility.Collapsed;

            // The summary counts all loaded connections, not the filtered ones. For example, 10
            // rows from 3 PIDs with 4 non-private rows read 10, WAN 4, 3 processes whatever the
            // search.
            var wanCount = _allConnections.Count(c => !c.IsPrivate);
            var procCount = _allConnections.Select(c => c.ProcessId).Distinct().Count();
            TxtConnectionsSummary.Text = $"Соединений: {_allConnections.Count} • WAN: {wanCount} • Процессов: {procCount}";
        }
        catch (Exception ex)
        {
            SetStatus($"Ошибка фильтрации соединений: {ex.Message}");
        }
    }

    private bool MatchesConnFilter(LiveConnectionRow row, string queryLower)
    {
        // 1. Фильтр по типу сетевого соединения
        switch (_activeConnFilter)
        {
            case ConnFilter.Wan:
                if (row.IsPrivate) return false;
                break;
            case ConnFilter.Lan:
                if (!row.IsPrivate) return false;
                break;
            case ConnFilter.Established:
                var state = (row.State ?? string.Empty).Trim();
                if (!string.Equals(state, "ESTABLISHED", StringComparison.OrdinalIgnoreCase)) return false;
                break;
            case ConnFilter.Listening:
                // The state is upper-cased and trimmed, so "listen " counts as listening, and
                // BOUND is accepted alongside LISTENING and LISTEN.
                var st = (row.State ?? string.Empty).Trim().ToUpperInvariant();
                if (st != "LISTENING" && st != "LISTEN" && st != "BOUND") return false;
                break;
        }

        // 2. Фильтр строки поиска
        if (string.IsNullOrEmpty(queryLower)) return true;

        // This is a substring match over five fields. The PID is compared as text, so the query
        // "12" matches PID 4128.
        return (row.ProcessName ?? string.Empty).ToLowerInvariant().Contains(queryLower) ||
               row.ProcessId.ToString().Contains(queryLower, StringComparison.OrdinalIgnoreCase) ||
               (row.RemoteAddress ?? string.Empty).ToLowerInvariant().Contains(queryLower) ||
               (row.LocalEndPoint ?? string.Empty).ToLowerInvariant().Contains(queryLower) ||
               (row.RemoteEndPoint ?? string.Empty).ToLowerInvariant().Contains(queryLower);
    }

    private void OnConnectionsSearchChanged(object sender, TextChangedEventArgs e)
    {
        try
        {
            _connSearchText = TxtSearchConnections.Text ?? string.Empty;
            // The null check skips filtering if the event fires before the grid field is assigned,
            // which can happen while the XAML is still loading.
            if (GridLiveConnections != null)
            {
                ApplyConnFilter();
            }
        }
        catch (Exception ex)
        {
            SetStatus($"Ошибка поиска соединений: {ex.Message}");
        }
    }

    private void OnConnectionsFilterChanged(object sender, RoutedEventArgs e)
    {
        try
        {
            // Any sender other than the four named buttons selects All.
            if (sender == RbConnWan) _activeConnFilter = ConnFilter.Wan;
            else if (sender == RbConnLan) _activeConnFilter = ConnFilter.Lan;
            else if (sender == RbConnEstablished) _activeConnFilter = ConnFilter.Established;
            else if (sender == RbConnListening) _activeConnFilter = ConnFilter.Listening;
            else _activeConnFilter = ConnFilter.All;

            if (GridLiveConnections != null)
            {
                ApplyConnFilter();
            }
        }
        catch (Exception ex)
        {
            SetStatus($"Ошибка переключения фильтра соединений: {ex.Message}");
        }
    }

    private async void OnRefreshConnClick(object sender, RoutedEventArgs e)
    {
        try
        {
            SetStatus("Обновление соединений…");
            await LoadLiveConnectionsAsync();
            // If the load was skipped by its guard, this reports the count left from the previous
            // load.
            SetStatus($"Загружено соединений: {_allConnections.Count}.");
        }
        catch (Exception ex)
        {
            SetStatus($"Ошибка обновления соединений: {ex.Message}");
        }
    }

    private void OnAutoRefreshConnChanged(object sender, RoutedEventArgs e)
    {
        try
        {
            // Either field may still be null when the checkbox event fires during initialization,
            // and the handler then does nothing.
            if (_liveConnTimer == null || ChkAutoRefreshConn == null)
            {
                return;
            }

            if (ChkAutoRefreshConn.IsChecked == true)
            {
                _liveConnTimer.Start();
            }
            else
            {
                _liveConnTimer.Stop();
            }
        }
        catch (Exception ex)
        {
            SetStatus($"Ошибка автообновления соединений: {ex.Message}");
        }
    }

    private LiveConnectionRow GetSelectedConnection()
    {
        return GridLiveConnections?.SelectedItem as LiveConnectionRow;
    }

    private static bool HasUsableRemoteIp(LiveConnectionRow row)
    {
        // The remote address must be non-blank and must not be the wildcard or an unspecified
        // address. The comparison is exact and untrimmed.
        return !string.IsNullOrWhiteSpace(row.RemoteAddress) &&
               row.RemoteAddress != "*" &&
               row.RemoteAddress != "0.0.0.0" &&
               row.RemoteAddress != "::";
    }

    private async void OnCtxCreateRuleForProcessClick(object sender, RoutedEventArgs e)
    {
        try
        {
            var row = GetSelectedConnection();
            if (row == null)
            {
                SetStatus("Выберите соединение для создания правила.");
                return;
            }

            // Any protocol text containing "UDP", in any case, gives UDP, for example "UDPv6";
            // everything else, including blank, gives TCP.
            var protocol = (row.Protocol ?? string.Empty).IndexOf("UDP", StringComparison.OrdinalIgnoreCase) >= 0
                ? FirewallProtocol.UDP
                : FirewallProtocol.TCP;

            // The draft is an outbound block rule for all three profiles. It is not tied to an
            // application path, and it gets a remote address only when the row reports CanBlockIp.
            // Nothing is created here; the draft only pre-fills the editor.
            var newRule = new FirewallRuleDto
            {
                Name = $"StartupMonitor_{row.ProcessName}_{row.RemoteAddress}",
                Description = $"Правило для {row.ProcessName} (PID {row.ProcessId}), удалённый адрес {row.RemoteEndPoint}. Создано из вкладки «Активные соединения».",
                Direction = FirewallDirection.Outbound,
                Action = FirewallAction.Block,
                Protocol = protocol,
                LocalPorts = string.Empty,
                RemoteAddresses = row.CanBlockIp ? row.RemoteAddress : string.Empty,
                ApplicationPath = null,
                Enabled = true,
                Profiles = FirewallProfile.Domain | FirewallProfile.Private | FirewallProfile.Public,
                Grouping = "StartupMonitor",
                IsManaged = true
            };

            var owner = Window.GetWindow(this);
            var dialog = new FirewallRuleEditWindow(_pipeClient, newRule);
            if (owner != null)
            {
                dialog.Owner = owner;
            }

            // ShowDialog returns a nullable bool, and rules are reloaded only on an explicit true.
            var saved = dialog.ShowDialog();
            if (saved == true)
            {
                await LoadRulesAsync();
            }
        }
        catch (Exception ex)
        {
            SetStatus($"Не удалось открыть редактор правил: {ex.Message}");
        }
    }

    private void OnCtxCopyRemoteIpClick(object sender, RoutedEventArgs e)
    {
        try
        {
            var row = GetSelectedConnection();
            if (row == null || string.IsNullOrWhiteSpace(row.RemoteAddress))
            {
                SetStatus("Выберите соединение для копирования IP.");
                return;
            }

            // Clipboard.SetText can throw when another process holds the clipboard, and that
            // exception is reported by the catch below.
            Clipboard.SetText(row.RemoteAddress);
            SetStatus($"IP {row.RemoteAddress} скопирован в буфер обмена.");
        }
        catch (Exception ex)
        {
            SetStatus($"Ошибка копирования IP: {ex.Message}");
        }
    }

    private void OnCtxCopyEndpointClick(object sender, RoutedEventArgs e)
    {
        try
        {
            var row = GetSelectedConnection();
            if (row == null || string.IsNullOrWhiteSpace(row.RemoteEndPoint))
            {
                SetStatus("Выберите соединение для копирования адреса.");
                return;
            }

            Clipboard.SetText(row.RemoteEndPoint);
            SetStatus($"Адрес {row.RemoteEndPoint} скопирован в буфер обмена.");
        }
        catch (Exception ex)
        {
            SetStatus($"Ошибка копирования адреса: {ex.Message}");
        }
    }

    private void OnCtxWhoisClick(object sender, RoutedEventArgs e)
    {
        try
        {
            var row = GetSelectedConnection();
            if (row == null || !HasUsableRemoteIp(row))
            {
                SetStatus("Выберите соединение с удалённым IP для Whois.");
                return;
            }

            // The trimmed address is put into a public lookup URL. UseShellExecute lets the system
            // open that URL in the default browser.
            var remoteHost = row.RemoteAddress.Trim();
            var url = $"https://ipinfo.io/{remoteHost}";
            var startInfo = new System.Diagnostics.ProcessStartInfo
            {
                FileName = url,
                UseShellExecute = true
            };
            System.Diagnostics.Process.Start(startInfo);
        }
        catch (Exception ex)
        {
            SetStatus($"Не удалось открыть Whois: {ex.Message}");
        }
    }

    private void OnCtxVirusTotalClick(object sender, RoutedEventArgs e)
    {
        try
        {
            var row = GetSelectedConnection();
            if (row == null || !HasUsableRemoteIp(row))
            {
                SetStatus("Выберите соединение с удалённым IP для VirusTotal.");
                return;
            }

            // This follows the same steps as the Whois handler, but with the VirusTotal IP page.
            var remoteHost = row.RemoteAddress.Trim();
            var url = $"https://www.virustotal.com/gui/ip-address/{remoteHost}";
            var startInfo = new System.Diagnostics.ProcessStartInfo
            {
                FileName = url,
                UseShellExecute = true
            };
            System.Diagnostics.Process.Start(startInfo);
        }
        catch (Exception ex)
        {
            SetStatus($"Не удалось открыть VirusTotal: {ex.Message}");
        }
    }

    private async void OnCtxKillProcessClick(object sender, RoutedEventArgs e)
    {
        try
        {
            var selected = GetSelectedConnection();
            if (selected == null)
            {
                SetStatus("Выберите соединение для завершения процесса.");
                return;
            }

            var confirm = MessageBox.Show(
                Window.GetWindow(this),
                LocalizationService.Instance.GetNetKillProcessConfirm(selected.ProcessName, selected.ProcessId),
                LocalizationService.Instance.NetKillProcessConfirmTitle,
                MessageBoxButton.YesNo,
                MessageBoxImage.Warning,
                MessageBoxResult.No);

            if (confirm != MessageBoxResult.Yes)
            {
                return;
            }

            SetStatus($"Завершение процесса {selected.ProcessName} (PID {selected.ProcessId})…");
            // The process is identified by both PID and name. Connections are reloaded only after
            // a confirmed kill.
            var result = await _pipeClient.KillProcessAsync(selected.ProcessId, selected.ProcessName);
            if (result?.Success == true)
            {
                // The default sentence is used when the service reports success with a blank
                // message.
                SetStatus(string.IsNullOrWhiteSpace(result.Message)
                    ? $"Процесс {selected.ProcessName} (PID {selected.ProcessId}) завершён."
                    : result.Message);
                await LoadLiveConnectionsAsync();
            }
            else
            {
                SetStatus(result?.Message ?? $"Не удалось завершить процесс {selected.ProcessId}.");
            }
        }
        catch (Exception ex)
        {
            SetStatus($"Ошибка завершения процесса: {ex.Message}");
        }
    }

    /// <summary>
    /// Exposes the rule reload publicly. Import and presets also go through this wrapper.
    /// </summary>
    public Task LoadAllRulesAsync() => LoadRulesAsync();

    public static string BuildDefaultBackupFileName(DateTime now)
    {
        // The yyyyMMdd format has no time part, so every export on the same day proposes the same
        // file name.
        return $"FirewallRules_Backup_{now:yyyyMMdd}.json";
    }

    public static string SerializeBackupToJson(FirewallBackupDto backup)
    {
        // A null backup throws at once rather than writing "null" to a file.
        if (backup == null) throw new ArgumentNullException(nameof(backup));
        var options = new JsonSerializerOptions { WriteIndented = true, PropertyNameCaseInsensitive = true };
        return JsonSerializer.Serialize(backup, options);
    }

    public static FirewallBackupDto DeserializeBackupFromJson(string json)
    {
        if (json == null) throw new ArgumentNullException(nameof(json));
        var options = new JsonSerializerOptions { PropertyNameCaseInsensitive = true };
        // A null string throws, while the JSON text null yields a null DTO, which the import
        // handler rejects through its backup?.Rules check.
        return JsonSerializer.Deserialize<FirewallBackupDto>(json, options);
    }

    public static ImportFirewallRulesRequest BuildImportRequest(FirewallBackupDto backup, bool overwrite)
    {
        if (backup == null) throw new ArgumentNullException(nameof(backup));
        // Wraps the backup and the overwrite flag into the request type; a null backup throws.
        return new ImportFirewallRulesRequest(backup, overwrite);
    }

    public static ApplySecurityPresetRequest BuildPresetRequest(SecurityPresetType presetType)
    {
        return new ApplySecurityPresetRequest(presetType);
    }

    public static string GetSecurityPresetDisplayName(SecurityPresetType presetType)
    {
        // Unknown enum values fall back to the enum member's name, so new presets still display
        // something.
        switch (presetType)
        {
            case SecurityPresetType.MaxPrivacy: return "Максимальная приватность";
            case SecurityPresetType.GamingOptimized: return "Игровой режим";
            case SecurityPresetType.PublicWifiSecure: return "Публичный Wi-Fi";
            case SecurityPresetType.ResetToDefault: return "Сброс к стандартным параметрам";
            default: return presetType.ToString();
        }
    }

    private async void OnExportRulesClick(object sender, RoutedEventArgs e)
    {
        try
        {
            var dialog = new SaveFileDialog
            {
                Filter = "JSON Files (*.json)|*.json",
                FileName = BuildDefaultBackupFileName(DateTime.Now),
                DefaultExt = ".json"
            };
            // Cancelling the dialog returns silently, before the service is contacted.
            if (dialog.ShowDialog(Window.GetWindow(this)) != true)
            {
                return;
            }

            SetStatus("Экспорт правил брандмауэра…");
            var backup = await _pipeClient.ExportFirewallRulesAsync();

            // A null backup means nothing was exported, and no file is written in that case.
            if (backup == null)
            {
                SetStatus("Не удалось экспортировать правила: служба недоступна.");
                return;
            }

            var json = SerializeBackupToJson(backup);
            // An existing file at the chosen path is replaced.
            await System.IO.File.WriteAllTextAsync(dialog.FileName, json);
            // A backup whose Rules list is null is reported as zero rules.
            var totalCount = backup.Rules?.Count ?? 0;
            SetStatus(LocalizationService.Instance.GetNetStatusExported(totalCount, dialog.FileName));
        }
        catch (Exception ex)
        {
            SetStatus($"Ошибка экспорта правил: {ex.Message}");
        }
    }

    private async void OnImportRulesClick(object sender, RoutedEventArgs e)
    {
        try
        {
            var dialog = new OpenFileDialog
            {
                Filter = "JSON Files (*.json)|*.json",
                DefaultExt = ".json"
            };

            if (dialog.ShowDialog(Window.GetWindow(this)) != true)
            {
                return;
            }

            string json;
            // Reading and parsing have separate catches, so a missing file and malformed JSON give
            // different messages.
            try
            {
                json = await System.IO.File.ReadAllTextAsync(dialog.FileName);
            }
            catch (Exception readEx)
            {
                SetStatus($"Не удалось прочитать файл: {readEx.Message}");
                return;
            }

            FirewallBackupDto backup;
            try
            {
                backup = DeserializeBackupFromJson(json);
            }
            catch (Exception parseEx)
            {
                SetStatus($"Некорректный файл бэкапа: {parseEx.Message}");
                return;
            }

            // A null DTO, a null rule list or an empty rule list all stop the import before any
            // prompt is shown.
            if (backup?.Rules == null || backup.Rules.Count == 0)
            {
                SetStatus("В файле нет правил для импорта.");
                return;
            }

            var answer = MessageBox.Show(
                Window.GetWindow(this),
                LocalizationService.Instance.GetNetImportConfirm(backup.Rules.Count),
                LocalizationService.Instance.NetImportConfirmTitle,
                MessageBoxButton.YesNo,
                MessageBoxImage.Question,
                MessageBoxResult.No);

            if (answer != MessageBoxResult.Yes)
            {
                return;
            }

            SetStatus("Импорт правил брандмауэра…");
            // Import always passes overwrite: true. The service returns the imported and skipped
            // counts as a tuple.
            var (imported, skipped) = await _pipeClient.ImportFirewallRulesAsync(backup, overwrite: true);

            // Rules are reloaded before the result is shown, and the same localized text goes to
            // the status bar and the message box.
            await LoadAllRulesAsync();
            SetStatus(LocalizationService.Instance.GetNetImportCompleted(imported, skipped));
            MessageBox.Show(Window.GetWindow(this), LocalizationService.Instance.GetNetImportCompleted(imported, skipped), 
                LocalizationService.Instance.NetImportCompletedTitle, MessageBoxButton.OK, MessageBoxImage.Information);
        }
        catch (Exception ex)
        {
            SetStatus($"Ошибка импорта правил: {ex.Message}");
        }
    }

    /// <summary>
    /// Every failure is caught here, which lets the four async void preset handlers simply await
    /// this method.
    /// </summary>
    private async Task ApplyPresetAsync(SecurityPresetType presetType)
    {
        try
        {
            var displayName = GetSecurityPresetDisplayName(presetType);
            SetStatus($"Применение пресета «{displayName}»…");
            // The service's result is passed unchanged into the localized status text.
            var applied = await _pipeClient.ApplySecurityPresetAsync(presetType);

            await LoadAllRulesAsync();
            SetStatus(LocalizationService.Instance.GetNetStatusPresetApplied(displayName, applied));
            MessageBox.Show(Window.GetWindow(this), LocalizationService.Instance.GetNetStatusPresetApplied(displayName, applied),
                LocalizationService.Instance.NetPresetAppliedTitle, MessageBoxButton.OK, MessageBoxImage.Information);
        }
        catch (Exception ex)
        {
            SetStatus($"Ошибка применения пресета: {ex.Message}");
        }
    }

    /// <summary>
    /// Each preset button maps to one preset value. Error handling lives in ApplyPresetAsync.
    /// </summary>
    private async void OnApplyPresetMaxPrivacyClick(object sender, RoutedEventArgs e)
    {
        await ApplyPresetAsync(SecurityPresetType.MaxPrivacy);
    }

    private async void OnApplyPresetGamingClick(object sender, RoutedEventArgs e)
    {
        await ApplyPresetAsync(SecurityPresetType.GamingOptimized);
    }

    private async void OnApplyPresetPublicWifiClick(object sender, RoutedEventArgs e)
    {
        await ApplyPresetAsync(SecurityPresetType.PublicWifiSecure);
    }

    private async void OnApplyPresetResetClick(object sender, RoutedEventArgs e)
    {
        await ApplyPresetAsync(SecurityPresetType.ResetToDefault);
    }

    private async void OnTimeWindowClick(object sender, RoutedEventArgs e)
    {
        try
        {
            if (sender is FrameworkElement element)
            {
                // The Tag is read as hours in the current culture's number format, so "0.5" gives
                // 30 minutes when '.' is the decimal separator. A missing or non-numeric Tag is
                // ignored silently.
                if (element.Tag is string tagStr && double.TryParse(tagStr, out var hours))
                {
                    _currentTimeWindow = TimeSpan.FromHours(hours);
                    // Without a chart the new window is still stored but nothing is redrawn. With
                    // a chart, the data is refreshed after its window changes.
                    if (TimelineChart != null)
                    {
                        TimelineChart.TimeWindow = _currentTimeWindow;
                        await UpdateTimelineDataAsync(true);
                    }
                }
            }
        }
        catch (Exception ex)
        {
            SetStatus($"Ошибка переключения временного окна таймлайна: {ex.Message}");
        }
    }
}
