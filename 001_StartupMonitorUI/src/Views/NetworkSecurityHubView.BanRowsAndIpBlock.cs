/*
 * Supplies display formatting for firewall rule and ban rows, and handlers for blocking an IP and
 * toggling a rule on the network security hub view. FirewallRuleRow gets a copy method and text
 * for the program, protocol and profiles columns. BanRow wraps an ActiveBanDto and turns its
 * expiry into countdown text, raising PropertyChanged only when that text changes, so a caller can
 * refresh it repeatedly. The block-IP handler checks the selected connection, builds an outbound
 * block rule named after the IP, and sends it through the pipe client before reloading rules and
 * connections. The toggle handler sends the new state through the pipe client and puts the
 * checkbox back to the row's last confirmed Enabled value when the call fails or throws.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using StartupMonitor.Shared.Models.Firewall;
using StartupMonitor.UI.Models;

namespace StartupMonitor.UI.Views;

public partial class NetworkSecurityHubView : UserControl
{
    public sealed partial class FirewallRuleRow
    {
        /// <summary>
        /// Builds a new FirewallRuleDto field by field from Dto, so the copy can be edited without
        /// touching the row's own DTO; any property added to FirewallRuleDto must also be added
        /// here or it is lost from the copy.
        /// </summary>
        public FirewallRuleDto ToDtoCopy()
        {
            return new FirewallRuleDto
            {
                Name = Dto.Name,
                Description = Dto.Description,
                Direction = Dto.Direction,
                Action = Dto.Action,
                Protocol = Dto.Protocol,
                LocalPorts = Dto.LocalPorts,
                RemotePorts = Dto.RemotePorts,
                RemoteAddresses = Dto.RemoteAddresses,
                ApplicationPath = Dto.ApplicationPath,
                ServiceName = Dto.ServiceName,
                Enabled = Dto.Enabled,
                Profiles = Dto.Profiles,
                Grouping = Dto.Grouping,
                IsManaged = Dto.IsManaged
            };
        }

        /// <summary>
        /// Shows only the file name of ApplicationPath, so a path ending in "\app.exe" becomes
        /// "app.exe"; a blank path shows a dash.
        /// </summary>
        public string ShortProgram
        {
            get
            {
                string ap = ApplicationPath;
                if (string.IsNullOrWhiteSpace(ap))
                {
                    return "—";
                }

                try
                {
                    string file = Path.GetFileName(ap.Trim());
                    // GetFileName returns an empty string for a path ending in a separator, and
                    // the full path is shown instead.
                    return file != null && file.Length > 0 ? file : ap;
                }
                catch
                {
                    // If GetFileName throws on the path's characters, the untrimmed full path is
                    // shown.
                    return ap;
                }
            }
        }

        public string ProtocolDisplay
        {
            get
            {
                // Only Tcp and Udp get their own names; every other value, Any included, gets the
                // generic "any" label.
                if (Protocol != FirewallProtocol.Tcp)
                {
                    if (Protocol == FirewallProtocol.Udp)
                    {
                        return "UDP";
                    }

                    return "Любой";
                }

                return "TCP";
            }
        }

        public string ProfilesDisplay
        {
            get
            {
                // When all three profile flags are set, one "all" label is shown instead of three
                // names.
                if (Profiles == (FirewallProfile.Domain | FirewallProfile.Private | FirewallProfile.Public))
                {
                    return "Все";
                }

                List<string> labels = new List<string>(3);
                if (Profiles.HasFlag(FirewallProfile.Domain))
                {
                    labels.Add("Доменный");
                }

                if (Profiles.HasFlag(FirewallProfile.Private))
                {
                    labels.Add("Частный");
                }

                if (Profiles.HasFlag(FirewallProfile.Public))
                {
                    labels.Add("Публичный");
                }

                // If none of the three flags is set (for example a value of zero), the enum's
                // ToString text is shown so the cell is never empty.
                if (labels.Count <= 0)
                {
                    return Profiles.ToString();
                }

                return string.Join(", ", labels);
            }
        }
    }

    /// <summary>
    /// All columns except RemainingText read straight from Dto and never change, so RemainingText
    /// is the only property with change notification.
    /// </summary>
    public sealed class BanRow : INotifyPropertyChanged
    {
        public ActiveBanDto Dto { get; }

        public string Ip => Dto.Ip;

        public int TargetPort => Dto.TargetPort;

        public string TargetProcess
        {
            get
            {
                if (!string.IsNullOrWhiteSpace(Dto.TargetProcess))
                {
                    return Dto.TargetProcess;
                }

                // A blank process name is replaced by a fixed placeholder.
                return "\u2014";
            }
        }

        public int AttackRate => Dto.AttackRate;

        public string Reason
        {
            get
            {
                if (!string.IsNullOrWhiteSpace(Dto.Reason))
                {
                    return Dto.Reason;
                }

                return "\u2014";
            }
        }

        public int RepeatCount => Dto.RepeatCount;

        /// <summary>
        /// Starts empty, so the cell stays blank until RefreshCountdown runs for the first time.
        /// </summary>
        private string _remainingText = string.Empty;
        public string RemainingText
        {
            get => _remainingText;
            private set
            {
                // Raises the event only on a real change, so refreshing on a timer does not
                // re-render rows whose text is the same.
                if (_remainingText != value)
                {
                    _remainingText = value;
                    PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(RemainingText)));
                }
            }
        }

        public event PropertyChangedEventHandler PropertyChanged;

        public BanRow(ActiveBanDto dto)
        {
            Dto = dto;
        }

        /// <summary>
        /// Computes RemainingText from Dto.ExpiresAtUtc and the current UTC time; it must be called
        /// again and again for the countdown to advance.
        /// </summary>
        public void RefreshCountdown()
        {
            try
            {
                // A missing expiry means the ban has no end, and it gets a fixed label.
                if (!Dto.ExpiresAtUtc.HasValue)
                {
                    RemainingText = "\u041d\u0430\u0432\u0441\u0435\u0433\u0434\u0430";
                    return;
                }

                TimeSpan remaining = Dto.ExpiresAtUtc.Value - DateTime.UtcNow;
                // At or past expiry a fixed label is shown instead of negative numbers.
                if (remaining <= TimeSpan.Zero)
                {
                    RemainingText = "\u0418\u0441\u0442\u0451\u043a";
                }
                else if (remaining.TotalHours >= 1.0)
                {
                    // Example: 1 h 5 min 30 s left gives TotalHours 1.09, so "1 ч 05 мин"; 26
                    // hours shows as 26, not as days, and seconds are dropped.
                    RemainingText = $"{(int)remaining.TotalHours} ч {remaining.Minutes:00} мин";
                }
                else if (remaining.TotalMinutes >= 1.0)
                {
                    // Example: 125 s left gives TotalMinutes 2.08, so "2 мин 05 с".
                    RemainingText = $"{(int)remaining.TotalMinutes} мин {remaining.Seconds:00} с";
                }
                else
                {
                    // Under one minute only whole seconds are shown, so 0.5 s left reads "0 с".
                    RemainingText = $"{remaining.Seconds} с";
                }
            }
            catch
            {
                RemainingText = "—";
            }
        }
    }

    private enum ConnFilter
    {
        All,
        Wan,
        Lan,
        Established,
        Listening
    }

    private enum RuleFilter
    {
        All,
        Inbound,
        Outbound,
        Blocking,
        Managed
    }

    /// <summary>
    /// Returns early when the view is hidden or its window is minimized; if the control has no
    /// window yet, the refresh still runs.
    /// </summary>
    private async void ResumeRefreshIfVisible()
    {
        if (!IsVisible)
        {
            return;
        }

        Window window = Window.GetWindow(this);
        if (window != null && window.WindowState == WindowState.Minimized)
        {
            return;
        }

        // The conditions are checked again after the await because the view may be hidden or
        // deactivated while RefreshAllAsync runs.
        _isActive = true;
        await RefreshAllAsync();
        try
        {
            // The timer starts only when auto-refresh is ticked and the timer is not already
            // running, so repeated resumes do not restart it.
            if (_isActive && IsVisible && ChkAutoRefreshConn.IsChecked == true && !_liveConnTimer.IsEnabled)
            {
                _liveConnTimer.Start();
            }
        }
        catch
        {
        }
    }

    private async void BtnBlockIp_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            LiveConnectionRow selectedConnection = GetSelectedConnection();
            if (selectedConnection == null)
            {
                SetStatus("Выберите соединение для блокировки IP.");
                return;
            }

            // Needs both a usable remote IP and the row's CanBlockIp flag, so LAN and listening
            // sockets are turned away here.
            if (!HasUsableRemoteIp(selectedConnection) || !selectedConnection.CanBlockIp)
            {
                SetStatus("У выбранного соединения нет публичного удалённого IP (LAN/слушающий сокет).");
                return;
            }

            string ip = selectedConnection.RemoteAddress.Trim();
            // FirewallGuard makes the final check, and its reason text is shown to the user.
            if (!FirewallGuard.IsBlockableAddress(ip, out string reason))
            {
                SetStatus("Блокировка запрещена: " + reason);
                return;
            }

            SetStatus("Блокировка " + ip + "…");
            // The rule name comes from the IP, so blocking the same address again sends the same
            // name. The rule blocks outbound traffic on any protocol in all profiles and is marked
            // as managed.
            FirewallRuleDto rule = new FirewallRuleDto
            {
                Name = "StartupMonitor_Block_" + ip,
                Description = $"Ручная блокировка IP {ip} ({selectedConnection.ProcessName}, PID {selectedConnection.ProcessId}). " + "Создано из вкладки «Активные соединения».",
                Direction = FirewallDirection.Outbound,
                Action = FirewallAction.Block,
                Protocol = FirewallProtocol.Any,
                LocalPorts = string.Empty,
                RemoteAddresses = ip,
                Enabled = true,
                Profiles = (FirewallProfile.Domain | FirewallProfile.Private | FirewallProfile.Public),
                Grouping = "StartupMonitor",
                IsManaged = true
            };

            FirewallOperationResult result = await _pipeClient.CreateOrUpdateFirewallRuleAsync(rule);
            if (result != null && result.Success)
            {
                SetStatus(result.Message);
                // Rules are reloaded, then connections, so both lists show the new rule.
                await LoadRulesAsync();
                await LoadLiveConnectionsAsync();
            }
            else
            {
                // A null result falls back to a generic message that names the IP.
                SetStatus(result?.Message ?? ("Не удалось заблокировать " + ip + "."));
            }
        }
        catch (Exception ex)
        {
            SetStatus("Ошибка блокировки IP: " + ex.Message);
        }
    }

    /// <summary>
    /// WPF has already flipped IsChecked when Click fires, so it holds the requested state, while
    /// row.Enabled still holds the last confirmed one.
    /// </summary>
    private async void RuleEnabledCheckBox_Click(object sender, RoutedEventArgs e)
    {
        CheckBox checkBox = null;
        FirewallRuleRow row = null;
        try
        {
            checkBox = sender as CheckBox;
            row = checkBox?.DataContext as FirewallRuleRow;
            if (row == null)
            {
                return;
            }

            bool enable = checkBox?.IsChecked == true;
            SetStatus("Переключение правила «" + row.Name + "»…");
            FirewallOperationResult result = await _pipeClient.ToggleFirewallRuleAsync(row.Name, row.Direction, enable);
            if (result != null && result.Success)
            {
                // The row changes only after the service reports success.
                row.Enabled = enable;
                SetStatus(result.Message);
            }
            else
            {
                // Puts the checkbox back to the confirmed state so the UI does not show a change
                // that did not happen.
                checkBox.IsChecked = row.Enabled;
                SetStatus(result?.Message ?? ("Не удалось переключить правило «" + row.Name + "»."));
            }
        }
        catch (Exception ex)
        {
            try
            {
                // Reverting has its own try so an error there does not stop the status message
                // below from showing.
                if (checkBox != null && row != null)
                {
                    checkBox.IsChecked = row.Enabled;
                }
            }
            catch
            {
            }

            SetStatus("Ошибка переключения правила: " + ex.Message);
        }
    }
}
