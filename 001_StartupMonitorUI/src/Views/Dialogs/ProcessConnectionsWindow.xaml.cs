/*
 * Shows the network sockets of one process, fetched through the pipe client, and lets the user act
 * on them through the firewall service. The user can block or unblock the remote IP, block the
 * local port, reset bans, or open the Defender settings. The load path is Loaded or a timer tick
 * or Refresh, then LoadConnectionsAsync, then RefreshDefenderAsync, then ApplyFilter.
 * RefreshDefenderAsync rebuilds the banned-IP and protected-port sets, and ApplyFilter turns each
 * matching socket into a grid row with a firewall badge. Every successful action repeats
 * RefreshDefenderAsync and then ApplyFilter, so the badges follow the service state. The
 * _isLoading flag stops two loads from overlapping.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using StartupMonitor.Shared.Diagnostics;
using StartupMonitor.Shared.Models;
using StartupMonitor.Shared.Models.Firewall;
using StartupMonitor.UI.Services;

namespace StartupMonitor.UI.Views.Dialogs;

/// <summary>
/// Окно просмотра сетевых соединений процесса с интеграцией Port Defender:
/// бейдж защиты на строке, статус Defender, настройка и сброс банов.
/// </summary>
public partial class ProcessConnectionsWindow : Wpf.Ui.Controls.FluentWindow
{
    private readonly ProcessInfo _targetProcess;
    private readonly PipeClient _pipeClient;
    private readonly DispatcherTimer _pollTimer;

    /// <summary>
    /// Reentrancy flag for LoadConnectionsAsync. It is set before the first await and cleared in
    /// finally, so a tick that arrives during a slow load is skipped rather than queued.
    /// </summary>
    private bool _isLoading;
    /// <summary>
    /// Stays null until a RefreshDefenderAsync succeeds, or when the service returns no config.
    /// Every read uses ?. so that a null config counts as disabled and adds no ports.
    /// </summary>
    private PortDefenderConfigDto? _defenderConfig;

    public string WindowTitle => $"{_targetProcess.ProcessName} (PID: {_targetProcess.Pid}) — Сетевые соединения";

    /// <summary>Строка таблицы: сокет + бейдж состояния firewall для удалённого IP.</summary>
    public sealed class ConnectionRow : ProcessNetworkSocket
    {
        /// <summary>
        /// Matches the final fallback of ComputeFirewallBadge, so a row built with the
        /// parameterless constructor reads as allowed.
        /// </summary>
        public string FirewallBadge { get; set; } = "🟢 Разрешено";

        public ConnectionRow() { }

        /// <summary>
        /// Copies the socket's settable properties one by one. A property added to
        /// ProcessNetworkSocket later must also be copied here, or the grid rows will show its
        /// default value.
        /// </summary>
        public ConnectionRow(ProcessNetworkSocket socket, string badge)
        {
            ProcessId = socket.ProcessId;
            ProcessName = socket.ProcessName;
            Protocol = socket.Protocol;
            LocalAddress = socket.LocalAddress;
            LocalPort = socket.LocalPort;
            RemoteAddress = socket.RemoteAddress;
            RemotePort = socket.RemotePort;
            State = socket.State;
            IsRemotePrivate = socket.IsRemotePrivate;
            FirewallBadge = badge;
        }
    }

    /// <summary>
    /// Latest socket snapshot from the service. It is replaced on every successful load, and
    /// ApplyFilter reads it.
    /// </summary>
    private List<ProcessNetworkSocket> _allSockets = new();
    private List<ActiveBanDto> _activeBans = new();
    /// <summary>
    /// Rebuilt from the active bans on each defender refresh. The comparer ignores case, so IPv6
    /// text in different letter case still matches.
    /// </summary>
    private HashSet<string> _bannedIps = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// IPs blocked from this window. The set survives reloads and changes only on a confirmed
    /// block, unblock or ban reset.
    /// </summary>
    private readonly HashSet<string> _sessionBlockedIps = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Local ports that get the Defender badge. The set is replaced as a whole on each successful
    /// defender refresh.
    /// </summary>
    private HashSet<int> _protectedPorts = new();

    public ProcessConnectionsWindow(ProcessInfo targetProcess, PipeClient pipeClient)
    {
        InitializeComponent();
        _targetProcess = targetProcess;
        _pipeClient = pipeClient;

        TxtProcessName.Text = _targetProcess.ProcessName;
        TxtProcessPid.Text = $"PID: {_targetProcess.Pid}";
        TxtExecutablePath.Text = !string.IsNullOrEmpty(_targetProcess.FilePath)
            ? _targetProcess.FilePath
            : "(путь неизвестен)";

        // DispatcherTimer ticks on the UI thread, so OnPollTimerTick can touch controls directly.
        _pollTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(2) };
        _pollTimer.Tick += OnPollTimerTick;

        // The first load finishes before the timer starts, so the first tick cannot overlap it. If
        // the box is unchecked, polling starts only when OnAutoRefreshChanged runs.
        Loaded += async (_, _) =>
        {
            await LoadConnectionsAsync();
            if (ChkAutoRefresh.IsChecked == true)
            {
                _pollTimer.Start();
            }
        };

        // Unhooks and stops the timer so it does not keep reloading into a closed window.
        Closed += (_, _) =>
        {
            _pollTimer.Tick -= OnPollTimerTick;
            _pollTimer.Stop();
        };
    }

    /// <summary>
    /// async void is required by the Tick signature. LoadConnectionsAsync catches its own errors,
    /// so nothing escapes to the dispatcher.
    /// </summary>
    private async void OnPollTimerTick(object? sender, EventArgs e)
    {
        await LoadConnectionsAsync();
    }

    private async Task LoadConnectionsAsync()
    {
        using var profiler = ExecutionProfiler.Measure("UI.Sockets.LoadConnections");
        if (_isLoading) return;
        _isLoading = true;

        try
        {
            TxtStatus.Text = "Обновление сокетов...";
            // A null reply becomes an empty list, so the counters show 0 and ApplyFilter shows the
            // empty panel.
            _allSockets = await _pipeClient.GetProcessNetworkConnectionsAsync(_targetProcess.Pid) ?? new();

            TxtTotalCount.Text = _allSockets.Count.ToString();
            // State is compared exactly and case-sensitively. A state spelled in other letter case
            // is counted in neither figure.
            TxtEstablishedCount.Text = _allSockets.Count(s => s.State == "ESTABLISHED").ToString();
            TxtListeningCount.Text = _allSockets.Count(s => s.State == "LISTENING").ToString();

            // Defender data is refreshed before filtering so that the badges use the current bans
            // and ports. RefreshDefenderAsync swallows its own failures, so the grid still updates
            // when the service cannot report protection status.
            await RefreshDefenderAsync();
            ApplyFilter();

            TxtStatus.Text = $"Обновлено в {DateTime.Now:HH:mm:ss} • Соединений: {_allSockets.Count}";
        }
        catch (Exception ex)
        {
            TxtStatus.Text = $"Ошибка обновления: {ex.Message}";
        }
        finally
        {
            // Reset in finally so that an exception cannot leave every later load skipped.
            _isLoading = false;
        }
    }

    /// <summary>
    /// Загружает конфигурацию Port Defender и активные баны для бейджей строк таблицы.
    /// </summary>
    private async Task RefreshDefenderAsync()
    {
        try
        {
            // Both requests start before either is awaited, so they run at the same time. If
            // either fails, WhenAll throws before any field is assigned, and the badges keep the
            // previous bans and ports.
            var configTask = _pipeClient.GetPortDefenderConfigAsync();
            var bansTask = _pipeClient.GetActiveBansAsync();

            await Task.WhenAll(configTask, bansTask);

            // Reading .Result here does not block, because WhenAll has already completed both
            // tasks.
            _defenderConfig = configTask.Result;
            _activeBans = bansTask.Result ?? new List<ActiveBanDto>();

            // Drops empty or whitespace IPs, so a malformed ban entry can never match a socket.
            _bannedIps = new HashSet<string>(
                _activeBans.Select(b => b.Ip).Where(ip => !string.IsNullOrWhiteSpace(ip)),
                StringComparer.OrdinalIgnoreCase);

            // Защищённые порты = глобальный список ProtectedPorts + порты включённых правил.
            var protectedPorts = new HashSet<int>();
            if (_defenderConfig?.ProtectedPorts is { } globalPorts)
            {
                foreach (var p in globalPorts)
                {
                    // Out-of-range values are skipped, for example 0 or 70000. A port that appears
                    // in both the global list and a rule is counted once in the Details text.
                    if (p is >= 1 and <= 65535)
                    {
                        protectedPorts.Add(p);
                    }
                }
            }

            if (_defenderConfig?.Rules is { } rules)
            {
                foreach (var rule in rules)
                {
                    // Disabled rules and null entries add no port, even when their port is valid.
                    if (rule is not null && rule.IsEnabled && rule.LocalPort is >= 1 and <= 65535)
                    {
                        protectedPorts.Add(rule.LocalPort);
                    }
                }
            }

            _protectedPorts = protectedPorts;

            // A missing config, or Enabled not being true, reads as disabled.
            var defenderEnabled = _defenderConfig?.Enabled == true;
            TxtDefenderStatus.Text = defenderEnabled
                ? "Port Defender: Защита портов активна"
                : "Port Defender: Защита портов выключена";
            TxtDefenderDetails.Text =
                $"Активных банов: {_activeBans.Count} • Защищённых портов: {_protectedPorts.Count}";
        }
        catch
        {
            // The sets are left untouched, so the rows keep the badges from the last successful
            // refresh.
            TxtDefenderStatus.Text = "Port Defender: статус недоступен";
            TxtDefenderDetails.Text = "Служба не ответила на запрос статуса защиты";
        }
    }

    /// <summary>Бейдж состояния firewall для строки соединения.</summary>
    private string ComputeFirewallBadge(ProcessNetworkSocket socket)
    {
        var remote = socket.RemoteAddress?.Trim() ?? string.Empty;
        var hasRemote = !string.IsNullOrEmpty(remote) && remote != "*" && remote != "0.0.0.0" && remote != "::";

        // Checks run in priority order: ban, then session block, then protected port, then
        // allowed. For example, a remote that is banned on protected local port 443 shows "В
        // бане".
        if (hasRemote && _bannedIps.Contains(remote))
        {
            return "🔴 В бане";
        }

        // Shows an IP blocked in this window even when the service's active-ban list does not
        // contain it.
        if (hasRemote && _sessionBlockedIps.Contains(remote))
        {
            return "⛔ Заблокирован";
        }

        // Depends only on the local port, so every connection to a protected port gets this badge
        // whatever its remote address.
        if (_protectedPorts.Contains(socket.LocalPort))
        {
            return "🛡\uFE0F Защищён Defender";
        }

        return "🟢 Разрешено";
    }

    private void ApplyFilter()
    {
        // An empty or blank search shows all sockets. Otherwise a case-insensitive substring match
        // is tried on six fields.
        var filter = TxtSearch.Text.Trim();
        IEnumerable<ProcessNetworkSocket> filtered = _allSockets;

        if (!string.IsNullOrEmpty(filter))
        {
            filtered = filtered.Where(s =>
                (s.LocalAddress?.Contains(filter, StringComparison.OrdinalIgnoreCase) ?? false) ||
                (s.RemoteAddress?.Contains(filter, StringComparison.OrdinalIgnoreCase) ?? false) ||
                s.LocalPort.ToString().Contains(filter, StringComparison.OrdinalIgnoreCase) ||
                s.RemotePort.ToString().Contains(filter, StringComparison.OrdinalIgnoreCase) ||
                (s.State?.Contains(filter, StringComparison.OrdinalIgnoreCase) ?? false) ||
                (s.Protocol?.Contains(filter, StringComparison.OrdinalIgnoreCase) ?? false));
        }

        // New row objects are built on every call, so the grid's previous selection does not carry
        // over after a refresh or keystroke.
        var rows = filtered
            .Select(s => new ConnectionRow(s, ComputeFirewallBadge(s)))
            .ToList<object>();

        GridConnections.ItemsSource = rows;
        // Based on the total socket count, not on the filtered rows. A search with no matches
        // shows an empty grid without the empty panel.
        PanelEmpty.Visibility = _allSockets.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
    }

    private void OnSearchTextChanged(object sender, TextChangedEventArgs e)
    {
        ApplyFilter();
    }

    private async void OnRefreshClick(object sender, RoutedEventArgs e)
    {
        await LoadConnectionsAsync();
    }

    private void OnAutoRefreshChanged(object sender, RoutedEventArgs e)
    {
        // The checkbox event can fire from InitializeComponent, before the constructor has created
        // the timer.
        if (_pollTimer == null)
        {
            return;
        }

        if (ChkAutoRefresh.IsChecked == true)
        {
            _pollTimer.Start();
        }
        else
        {
            _pollTimer.Stop();
        }
    }

    private void OnCopyRemoteIpClick(object sender, RoutedEventArgs e)
    {
        // Grid items are ConnectionRow, which derives from ProcessNetworkSocket, so this type test
        // matches them.
        if (GridConnections.SelectedItem is ProcessNetworkSocket socket &&
            !string.IsNullOrEmpty(socket.RemoteAddress) &&
            socket.RemoteAddress != "*")
        {
            Clipboard.SetText(socket.RemoteAddress);
            TxtStatus.Text = $"IP-адрес {socket.RemoteAddress} скопирован в буфер обмена";
        }
    }

    private void OnCopyRemoteEndpointClick(object sender, RoutedEventArgs e)
    {
        if (GridConnections.SelectedItem is ProcessNetworkSocket socket)
        {
            Clipboard.SetText(socket.RemoteEndPoint);
            TxtStatus.Text = $"Адрес {socket.RemoteEndPoint} скопирован в буфер обмена";
        }
    }

    private void OnOpenWhoisClick(object sender, RoutedEventArgs e)
    {
        if (GridConnections.SelectedItem is ProcessNetworkSocket socket &&
            !string.IsNullOrEmpty(socket.RemoteAddress) &&
            socket.RemoteAddress != "*")
        {
            // The remote address is placed into the lookup URL exactly as the socket reports it.
            var url = $"https://ipinfo.io/{socket.RemoteAddress}";
            try
            {
                // UseShellExecute lets the shell open the URL in the default browser. Any launch
                // failure is ignored and the status stays as it was.
                global::System.Diagnostics.Process.Start(new global::System.Diagnostics.ProcessStartInfo(url) { UseShellExecute = true });
            }
            catch { }
        }
    }

    private void OnOpenVirusTotalClick(object sender, RoutedEventArgs e)
    {
        if (GridConnections.SelectedItem is ProcessNetworkSocket socket &&
            !string.IsNullOrEmpty(socket.RemoteAddress) &&
            socket.RemoteAddress != "*")
        {
            var url = $"https://www.virustotal.com/gui/ip-address/{socket.RemoteAddress}";
            try
            {
                global::System.Diagnostics.Process.Start(new global::System.Diagnostics.ProcessStartInfo(url) { UseShellExecute = true });
            }
            catch { }
        }
    }

    /// <summary>Выбранное соединение или null, если ничего не выбрано.</summary>
    private ProcessNetworkSocket? GetSelectedSocket()
    {
        return GridConnections.SelectedItem as ProcessNetworkSocket;
    }

    /// <summary>
    /// Mirrors the wildcard test in ComputeFirewallBadge. It decides whether the block and unblock
    /// actions have an IP to act on.
    /// </summary>
    private static bool HasUsableRemoteIp(ProcessNetworkSocket socket)
    {
        return !string.IsNullOrWhiteSpace(socket.RemoteAddress)
            && socket.RemoteAddress != "*"
            && socket.RemoteAddress != "0.0.0.0"
            && socket.RemoteAddress != "::";
    }

    // ===================== Port Defender: обработчики =====================

    private async void OnConfigureDefenderClick(object sender, RoutedEventArgs e)
    {
        try
        {
            // The dialog is modal, so the refresh below runs only after it closes and then picks
            // up any changed rules or ports.
            var window = new PortDefenderConfigWindow(_pipeClient) { Owner = this };
            window.ShowDialog();
            await RefreshDefenderAsync();
            ApplyFilter();
        }
        catch (Exception ex)
        {
            TxtStatus.Text = $"Не удалось открыть настройки Defender: {ex.Message}";
        }
    }

    private async void OnClearBansClick(object sender, RoutedEventArgs e)
    {
        try
        {
            TxtStatus.Text = "Сброс активных банов...";
            // The session set is cleared only when the service confirms the reset. A false reply
            // or an exception leaves the local state as it was.
            if (await _pipeClient.ClearAllBansAsync())
            {
                _sessionBlockedIps.Clear();
                await RefreshDefenderAsync();
                ApplyFilter();
                TxtStatus.Text = "Все активные баны сброшены";
            }
            else
            {
                TxtStatus.Text = "Служба не подтвердила сброс банов";
            }
        }
        catch (Exception ex)
        {
            TxtStatus.Text = $"Ошибка сброса банов: {ex.Message}";
        }
    }

    // ---------------- Блокировка IP удалённой стороны ----------------

    private async void OnBlockIp15mClick(object sender, RoutedEventArgs e)
        => await BlockSelectedRemoteIpAsync(15);

    private async void OnBlockIp1hClick(object sender, RoutedEventArgs e)
        => await BlockSelectedRemoteIpAsync(60);

    private async void OnBlockIp24hClick(object sender, RoutedEventArgs e)
        => await BlockSelectedRemoteIpAsync(1440);

    private async void OnBlockIpForeverClick(object sender, RoutedEventArgs e)
        => await BlockSelectedRemoteIpAsync(null);

    /// <summary>
    /// Null minutes are reported as a permanent block in the status text. Checks run in order: a
    /// selection, a usable remote IP, then FirewallGuard's blockability test. Only then does the
    /// request go out, for both directions and aggregated.
    /// </summary>
    private async Task BlockSelectedRemoteIpAsync(int? banDurationMinutes)
    {
        var socket = GetSelectedSocket();
        if (socket == null)
        {
            TxtStatus.Text = "Выберите соединение в таблице";
            return;
        }

        if (!HasUsableRemoteIp(socket))
        {
            TxtStatus.Text = "У выбранного соединения нет удалённого IP (слушающий сокет)";
            return;
        }

        // The address is trimmed so that the guard, the request and the session set all use the
        // same key.
        var ip = socket.RemoteAddress.Trim();
        if (!FirewallGuard.IsBlockableAddress(ip, out var reason))
        {
            TxtStatus.Text = $"Блокировка запрещена: {reason}";
            return;
        }

        try
        {
            TxtStatus.Text = $"Блокировка {ip}...";

            var result = await _pipeClient.BlockIpAsync(new BlockIpRequest
            {
                Ip = ip,
                Direction = FirewallDirection.Both,
                Aggregated = true,
                Reason = $"Ручная блокировка из окна соединений: {_targetProcess.ProcessName} (PID {_targetProcess.Pid})",
                BanDurationMinutes = banDurationMinutes
            });

            if (result?.Success == true)
            {
                // Recorded locally so the row shows as blocked even if the active-ban list does
                // not include this IP.
                _sessionBlockedIps.Add(ip);
                await RefreshDefenderAsync();
                ApplyFilter();
                // With 60 minutes the status reads " на 60 мин". With null it reads " навсегда".
                var duration = banDurationMinutes.HasValue ? $" на {banDurationMinutes} мин" : " навсегда";
                TxtStatus.Text = $"IP {ip} заблокирован{duration}: {result.Message}";
            }
            else
            {
                TxtStatus.Text = $"Не удалось заблокировать {ip}: {result?.Message ?? "нет ответа службы"}";
            }
        }
        catch (Exception ex)
        {
            TxtStatus.Text = $"Ошибка блокировки {ip}: {ex.Message}";
        }
    }

    private async void OnUnblockIpClick(object sender, RoutedEventArgs e)
    {
        var socket = GetSelectedSocket();
        if (socket == null)
        {
            TxtStatus.Text = "Выберите соединение в таблице";
            return;
        }

        if (!HasUsableRemoteIp(socket))
        {
            TxtStatus.Text = "У выбранного соединения нет удалённого IP (слушающий сокет)";
            return;
        }

        // Unblocking skips the FirewallGuard check and sends any usable remote IP to the service.
        var ip = socket.RemoteAddress.Trim();

        try
        {
            TxtStatus.Text = $"Разблокировка {ip}...";

            var result = await _pipeClient.UnblockIpAsync(ip, FirewallDirection.Both);
            if (result?.Success == true)
            {
                // Removed from the session set only on confirmed success. On failure the row keeps
                // its blocked badge.
                _sessionBlockedIps.Remove(ip);
                await RefreshDefenderAsync();
                ApplyFilter();
                TxtStatus.Text = $"IP {ip} разблокирован: {result.Message}";
            }
            else
            {
                TxtStatus.Text = $"Не удалось разблокировать {ip}: {result?.Message ?? "нет ответа службы"}";
            }
        }
        catch (Exception ex)
        {
            TxtStatus.Text = $"Ошибка разблокировки {ip}: {ex.Message}";
        }
    }

    // ---------------- Блокировка локального порта ----------------

    private async void OnBlockPortClick(object sender, RoutedEventArgs e)
    {
        var socket = GetSelectedSocket();
        if (socket == null)
        {
            TxtStatus.Text = "Выберите соединение в таблице";
            return;
        }

        // Rejects local ports that FirewallGuard does not accept before any request is sent.
        if (!FirewallGuard.IsValidPort(socket.LocalPort))
        {
            TxtStatus.Text = $"Некорректный локальный порт: {socket.LocalPort}";
            return;
        }

        // Any protocol text containing "UDP", in any case, maps to UDP. Every other value,
        // including an unknown one, is treated as TCP.
        FirewallProtocol protocol = socket.Protocol.Contains("UDP", StringComparison.OrdinalIgnoreCase)
            ? FirewallProtocol.Udp
            : FirewallProtocol.Tcp;

        try
        {
            TxtStatus.Text = $"Блокировка порта {socket.LocalPort}...";

            var result = await _pipeClient.BlockPortAsync(new BlockPortRequest
            {
                Port = socket.LocalPort,
                Protocol = protocol,
                Direction = FirewallDirection.Inbound,
                ApplicationPath = string.IsNullOrWhiteSpace(_targetProcess.FilePath) ? null : _targetProcess.FilePath,
                Reason = $"Ручная блокировка порта из окна соединений: {_targetProcess.ProcessName} (PID {_targetProcess.Pid})"
            });

            // Port blocks are not tracked locally. A row's badge changes only through what
            // RefreshDefenderAsync reads back.
            if (result?.Success == true)
            {
                await RefreshDefenderAsync();
                ApplyFilter();
                TxtStatus.Text = $"Порт {socket.LocalPort} заблокирован: {result.Message}";
            }
            else
            {
                TxtStatus.Text = $"Не удалось заблокировать порт {socket.LocalPort}: {result?.Message ?? "нет ответа службы"}";
            }
        }
        catch (Exception ex)
        {
            TxtStatus.Text = $"Ошибка блокировки порта {socket.LocalPort}: {ex.Message}";
        }
    }

    private async void OnConfigureDefenderForPortClick(object sender, RoutedEventArgs e)
    {
        try
        {
            var socket = GetSelectedSocket();
            // Null when no row is selected, so the settings window opens without a focused port.
            var focusPort = socket?.LocalPort;
            var window = new PortDefenderConfigWindow(_pipeClient, focusPort) { Owner = this };
            window.ShowDialog();
            await RefreshDefenderAsync();
            ApplyFilter();
        }
        catch (Exception ex)
        {
            TxtStatus.Text = $"Не удалось открыть настройки Defender: {ex.Message}";
        }
    }

    private void OnCloseClick(object sender, RoutedEventArgs e)
    {
        Close();
    }
}
