/*
 * Loads the connection history from the service through the pipe client into the _hubHistoryAll
 * cache. ApplyHubHistoryFilter then narrows that cache by search text, verdict, period and
 * protocol, and binds the result to the grid. The filter builds new lists and leaves the cache as
 * it is, so each filter change starts again from the full set. The grid selection decides which
 * action buttons are enabled. Each action handler creates a firewall rule or a list entry for the
 * selected row and reloads the history when the service reports success.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using Wpf.Ui.Appearance;
using System.Threading.Tasks;
using StartupMonitor.Shared.Models.Firewall;
using StartupMonitor.UI.Services;
using StartupMonitor.UI.ViewModels;

namespace StartupMonitor.UI.Views
{
    public partial class NetworkSecurityHubView : UserControl
    {
        /// <summary>
        /// A null reply becomes an empty list, so later Count and Clear calls always have a list to
        /// work on. On an exception the summary shows the message, and the previous cache and grid
        /// contents stay as they were.
        /// </summary>
        private async Task LoadHubHistoryAsync()
        {
            try
            {
                TxtHubHistSummary.Text = LocalizationService.Instance["NetHistoryLoading"];
                var items = await _pipeClient.GetConnectionHistoryAsync();
                _hubHistoryAll = items ?? new List<NetworkConnectionHistoryItem>();
                ApplyHubHistoryFilter();
            }
            catch (Exception ex)
            {
                TxtHubHistSummary.Text = LocalizationService.Instance.Format("NetHistoryLoadErrorFormat", ex.Message);
            }
        }

        private void ApplyHubHistoryFilter()
        {
            // Handlers wired in markup can fire while the control is still being built, before
            // these fields are assigned, so returning early avoids null references.
            if (GridHubHistory == null || TxtHubHistSummary == null || !AreHistoryActionsInitialized())
                return;

            try
            {
                var query = _hubHistoryAll ?? new List<NetworkConnectionHistoryItem>();
                var search = TxtHubHistSearch?.Text?.Trim();
                if (!string.IsNullOrWhiteSpace(search))
                {
                    // The search is a case-insensitive substring match on either the process name
                    // or the remote address, so "192.168" keeps a row whose address is
                    // 192.168.1.5.
                    query = query.Where(i =>
                        i.ProcessName.Contains(search, StringComparison.OrdinalIgnoreCase) ||
                        i.RemoteAddress.Contains(search, StringComparison.OrdinalIgnoreCase)).ToList();
                }

                // Index 0 means no verdict filter, and 1 to 5 map to verdicts in this order, so
                // the combo box items must keep the same order. Any higher index leaves the list
                // unfiltered.
                var verdict = CmbHubHistVerdict?.SelectedIndex ?? 0;
                if (verdict > 0)
                {
                    query = verdict switch
                    {
                        1 => query.Where(i => i.Verdict == NetworkConnectionVerdict.Allowed).ToList(),
                        2 => query.Where(i => i.Verdict == NetworkConnectionVerdict.Blocked).ToList(),
                        3 => query.Where(i => i.Verdict == NetworkConnectionVerdict.Whitelist).ToList(),
                        4 => query.Where(i => i.Verdict == NetworkConnectionVerdict.Blacklist).ToList(),
                        5 => query.Where(i => i.Verdict == NetworkConnectionVerdict.AllowedByFirewallRule).ToList(),
                        _ => query
                    };
                }

                var period = CmbHubHistPeriod?.SelectedIndex ?? 0;
                if (period > 0)
                {
                    // Now is read once so every row is compared with the same cutoff. It is UTC,
                    // so Timestamp is expected in UTC. For example, period 2 at 12:00 keeps rows
                    // from 12:00 the previous day onward, with the cutoff included.
                    var now = DateTime.UtcNow;
                    query = period switch
                    {
                        1 => query.Where(i => i.Timestamp >= now.AddHours(-1)).ToList(),
                        2 => query.Where(i => i.Timestamp >= now.AddHours(-24)).ToList(),
                        3 => query.Where(i => i.Timestamp >= now.AddDays(-7)).ToList(),
                        _ => query
                    };
                }

                // The protocol comes from the displayed text of the selected item. Index 0 counts
                // as "all" whatever its text says, and the match ignores case, so "tcp" matches
                // "TCP".
                var selectedProtocol = (CmbHubHistProtocol?.SelectedItem as System.Windows.Controls.ComboBoxItem)?.Content?.ToString();
                if (CmbHubHistProtocol?.SelectedIndex > 0 && !string.IsNullOrWhiteSpace(selectedProtocol))
                {
                    query = query.Where(i => string.Equals(i.Protocol, selectedProtocol, StringComparison.OrdinalIgnoreCase)).ToList();
                }

                // ToList copies the list even when no filter ran, so the grid never holds the
                // cache list itself.
                var result = query.ToList();
                GridHubHistory.ItemsSource = result;
                // Shows the filtered count against the total cached count, for example 12 of 340.
                TxtHubHistSummary.Text = LocalizationService.Instance.Format("NetHistoryCountFormat", result.Count, _hubHistoryAll.Count);
                UpdateHubHistButtons();
            }
            catch (Exception ex)
            {
                // Failures are only logged, and the grid keeps its previous contents.
                App.Log("NetworkSecurityHubView: ошибка фильтрации истории: " + ex.Message);
            }
        }

        /// <summary>
        /// Three overloads let one handler name serve plain routed, selection-changed and
        /// text-changed events.
        /// </summary>
        private void OnHubHistFilterChanged(object sender, RoutedEventArgs e) => ApplyHubHistoryFilter();
        private void OnHubHistFilterChanged(object sender, SelectionChangedEventArgs e) => ApplyHubHistoryFilter();
        private void OnHubHistFilterChanged(object sender, TextChangedEventArgs e) => ApplyHubHistoryFilter();

        private async void OnRefreshHubHistClick(object sender, RoutedEventArgs e)
            => await LoadHubHistoryAsync();

        private async void OnClearHubHistClick(object sender, RoutedEventArgs e)
        {
            // Any answer other than Yes cancels before the service is contacted.
            if (System.Windows.MessageBox.Show(LocalizationService.Instance["NetHistoryClearConfirm"],
                    LocalizationService.Instance["NetHistoryClearTitle"],
                    MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
                return;
            try
            {
                // The cache is cleared only when the service reports success. A false reply leaves
                // everything unchanged and shows no message.
                if (await _pipeClient.ClearConnectionHistoryAsync())
                {
                    _hubHistoryAll.Clear();
                    ApplyHubHistoryFilter();
                }
            }
            catch (Exception ex) { SetLocalizedStatus("NetHistoryClearErrorFormat", ex.Message); }
        }

        private void OnHubHistSelectionChanged(object sender, SelectionChangedEventArgs e)
            => UpdateHubHistButtons();

        // The full connection history in its own window
        private void OnOpenHubHistWindowClick(object sender, RoutedEventArgs e)
            => new Dialogs.ConnectionHistoryWindow(_pipeClient) { Owner = Window.GetWindow(this) }.ShowDialog();

        /// <summary>
        /// Each of the six buttons must exist before filtering or button updates run.
        /// </summary>
        private bool AreHistoryActionsInitialized() =>
            BtnHubHistAllow != null && BtnHubHistBlock != null &&
            BtnHubHistWhitelist != null && BtnHubHistBlacklist != null &&
            BtnHubHistOpenFile != null && BtnHubHistCopyIp != null;

        private void UpdateHubHistButtons()
        {
            if (GridHubHistory == null || !AreHistoryActionsInitialized()) return;
            var selected = GridHubHistory.SelectedItem as NetworkConnectionHistoryItem;
            bool any = selected != null;
            // Opening the file needs a path. The other actions need only a selection, because
            // whitelist and blacklist fall back to the process name.
            bool hasPath = any && !string.IsNullOrWhiteSpace(selected?.ProcessPath);
            BtnHubHistAllow.IsEnabled = any;
            BtnHubHistBlock.IsEnabled = any;
            BtnHubHistWhitelist.IsEnabled = any;
            BtnHubHistBlacklist.IsEnabled = any;
            BtnHubHistOpenFile.IsEnabled = hasPath;
            BtnHubHistCopyIp.IsEnabled = any;
        }

        private async void OnHubHistAllowClick(object sender, RoutedEventArgs e)
        {
            if (GridHubHistory.SelectedItem is not NetworkConnectionHistoryItem item) return;
            try
            {
                // Builds an outbound rule for the application path. "UDP" in any case gives Udp,
                // and any other value, null included, gives Tcp. Port 443 becomes "443", while 0
                // or below becomes "*" for any port.
                var rule = new FirewallRuleDto
                {
                    Name              = $"Allow: {item.ProcessName}",
                    ApplicationName   = item.ProcessPath,
                    Direction         = FirewallDirection.Outbound,
                    Action            = FirewallAction.Allow,
                    Protocol          = string.Equals(item.Protocol, "UDP", StringComparison.OrdinalIgnoreCase)
                                            ? FirewallProtocol.Udp : FirewallProtocol.Tcp,
                    RemotePorts       = item.RemotePort > 0 ? item.RemotePort.ToString() : "*",
                    Enabled           = true
                };
                var result = await _pipeClient.CreateOrUpdateFirewallRuleAsync(rule);
                // A null result or Success false gives no message and no reload.
                if (result?.Success == true)
                {
                    SetLocalizedStatus("NetHistoryAllowCreatedFormat", item.ProcessName);
                    await LoadHubHistoryAsync();
                }
            }
            catch (Exception ex) { SetLocalizedStatus("NetHistoryRuleErrorFormat", ex.Message); }
        }

        private async void OnHubHistBlockClick(object sender, RoutedEventArgs e)
        {
            if (GridHubHistory.SelectedItem is not NetworkConnectionHistoryItem item) return;
            try
            {
                // Mirrors the allow handler except for the name prefix and Block action, so
                // changes to the rule shape belong in both.
                var rule = new FirewallRuleDto
                {
                    Name              = $"Block: {item.ProcessName}",
                    ApplicationName   = item.ProcessPath,
                    Direction         = FirewallDirection.Outbound,
                    Action            = FirewallAction.Block,
                    Protocol          = string.Equals(item.Protocol, "UDP", StringComparison.OrdinalIgnoreCase)
                                            ? FirewallProtocol.Udp : FirewallProtocol.Tcp,
                    RemotePorts       = item.RemotePort > 0 ? item.RemotePort.ToString() : "*",
                    Enabled           = true
                };
                var result = await _pipeClient.CreateOrUpdateFirewallRuleAsync(rule);
                if (result?.Success == true)
                {
                    SetLocalizedStatus("NetHistoryBlockCreatedFormat", item.ProcessName);
                    await LoadHubHistoryAsync();
                }
            }
            catch (Exception ex) { SetLocalizedStatus("NetHistoryRuleErrorFormat", ex.Message); }
        }

        private async void OnHubHistWhitelistClick(object sender, RoutedEventArgs e)
        {
            if (GridHubHistory.SelectedItem is not NetworkConnectionHistoryItem item) return;
            // Prefers the full path and uses the process name only when the path is blank.
            var target = !string.IsNullOrWhiteSpace(item.ProcessPath) ? item.ProcessPath : item.ProcessName;
            try
            {
                if (await _pipeClient.AddToFirewallWhitelistAsync(target))
                {
                    SetLocalizedStatus("NetHistoryWhitelistedFormat", item.ProcessName);
                    await LoadHubHistoryAsync();
                }
            }
            catch (Exception ex) { SetLocalizedStatus("NetHistoryWhitelistErrorFormat", ex.Message); }
        }

        private async void OnHubHistBlacklistClick(object sender, RoutedEventArgs e)
        {
            if (GridHubHistory.SelectedItem is not NetworkConnectionHistoryItem item) return;
            var target = !string.IsNullOrWhiteSpace(item.ProcessPath) ? item.ProcessPath : item.ProcessName;
            try
            {
                // The list entry is made for the path or name chosen above. The history reloads
                // only when the call returns true.
                if (await _pipeClient.AddToFirewallBlacklistAsync(target, null))
                {
                    SetLocalizedStatus("NetHistoryBlacklistedFormat", item.ProcessName);
                    await LoadHubHistoryAsync();
                }
            }
            catch (Exception ex) { SetLocalizedStatus("NetHistoryBlacklistErrorFormat", ex.Message); }
        }

        private void OnHubHistOpenFileClick(object sender, RoutedEventArgs e)
        {
            if (GridHubHistory.SelectedItem is not NetworkConnectionHistoryItem item) return;
            try
            {
                // The file must still exist. The explorer /select switch opens the containing
                // folder with the file highlighted. A missing file does nothing, and launch errors
                // are swallowed without a message.
                if (!string.IsNullOrWhiteSpace(item.ProcessPath) && System.IO.File.Exists(item.ProcessPath))
                    System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
                    {
                        FileName = "explorer.exe",
                        Arguments = $"/select,\"{item.ProcessPath}\"",
                        UseShellExecute = true
                    });
            }
            catch { }
        }

        private void OnHubHistCopyIpClick(object sender, RoutedEventArgs e)
        {
            if (GridHubHistory.SelectedItem is not NetworkConnectionHistoryItem item) return;
            try
            {
                // Clipboard access can throw when another process holds the clipboard. Such
                // failures are ignored, and no status is shown.
                Clipboard.SetText(item.RemoteAddress);
                SetStatus($"IP-адрес {item.RemoteAddress} скопирован в буфер.");
            }
            catch { }
        }
    }
}
