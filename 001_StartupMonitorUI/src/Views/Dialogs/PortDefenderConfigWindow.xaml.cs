/*
 * Loads the Port Defender configuration through the pipe client when the window opens. It shows
 * the protected ports as a sorted observable list bound to the grid, and puts the other settings
 * into text boxes and checkboxes. Adding, editing and deleting ports goes through a separate port
 * edit dialog and only changes local state until Save. Save writes the controls back into the
 * loaded config object, brings the protected ports and rules into line, and sends the result; the
 * window closes only if the service reports success. Status text is stored as a localization key
 * plus arguments so it can be re-rendered when the language changes.
 */
using System;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Wpf.Ui.Controls;
using StartupMonitor.UI.Models;
using StartupMonitor.UI.Services;

using Shared = StartupMonitor.Shared;

namespace StartupMonitor.UI.Views.Dialogs
{
    /// <summary>
    /// Dialog window for configuring local Port Defender settings:
    /// auto-escalate, thresholds, protected ports, etc.
    /// </summary>
    public partial class PortDefenderConfigWindow : Wpf.Ui.Controls.FluentWindow
    {
        private readonly PipeClient         _pipeClient;
        /// <summary>
        /// The initial port appears in the list on load but reaches the service only if the user
        /// saves.
        /// </summary>
        private readonly int?              _initialPort;
        private readonly ObservableCollection<PortDefenderPortItem> _portsCollection = new();
        /// <summary>
        /// The loaded DTO is reused on save, so its fields that this form does not edit, such as
        /// Rules, go back unchanged apart from the port sync.
        /// </summary>
        private Shared.Models.Firewall.PortDefenderConfigDto? _config;
        /// <summary>
        /// Guards LoadConfigAsync against running twice at once; it is reset in finally.
        /// </summary>
        private bool _isLoading;
        /// <summary>
        /// The key and arguments of the last status message, kept so OnLanguageChanged can format
        /// the same message again in the new language.
        /// </summary>
        private string _statusKey = "NetStatusLoading";
        private object[] _statusArguments = Array.Empty<object>();

        public PortDefenderConfigWindow(PipeClient pipeClient, int? initialPort = null)
        {
            InitializeComponent();

            _pipeClient  = pipeClient ?? throw new ArgumentNullException(nameof(pipeClient));
            _initialPort = initialPort;

            // The grid is bound to this one collection instance, so later code must change its
            // contents rather than replace it.
            GridProtectedPorts.ItemsSource = _portsCollection;

            // Load on open
            Loaded += async (_, _) => await LoadConfigAsync();

            // Subscribe to language changes
            PropertyChangedEventManager.AddHandler(LocalizationService.Instance, OnLanguageChanged, string.Empty);
        }

        /// <summary>
        /// Stores the key and arguments before formatting so a later language switch reproduces the
        /// same message.
        /// </summary>
        private void SetStatus(string key, params object[] arguments)
        {
            _statusKey = key;
            _statusArguments = arguments;
            TxtStatus.Text = LocalizationService.Instance.Format(key, arguments);
        }

        /// <summary>
        /// Re-formats the texts this code builds from localized formats: the port count badge and
        /// the current status.
        /// </summary>
        private void OnLanguageChanged(object? sender, PropertyChangedEventArgs e)
        {
            UpdatePortsCountBadge();
            TxtStatus.Text = LocalizationService.Instance.Format(_statusKey, _statusArguments);
        }

        // ── Config loading ────────────────────────────────────────────────────

        private async Task LoadConfigAsync()
        {
            // Re-entrance guard; because the flag is cleared in finally, a failed load does not
            // block a later one.
            if (_isLoading) return;
            _isLoading = true;

            try
            {
                SetStatus("DefenderConfigLoading");

                // A null reply is treated as a default configuration.
                _config = await _pipeClient.GetPortDefenderConfigAsync()
                          ?? new Shared.Models.Firewall.PortDefenderConfigDto();

                // 1. Protected ports handling
                var currentPorts = new HashSet<int>(_config.ProtectedPorts ?? new List<int>());
                
                // If we have an initial port, add it to visual collection (do not save automatically unless OK)
                if (_initialPort.HasValue && _initialPort.Value >= 1 && _initialPort.Value <= 65535)
                {
                    // The HashSet keeps an initial port that is already protected from showing
                    // twice; values outside 1..65535 are not added.
                    currentPorts.Add(_initialPort.Value);
                }

                // Refilled in ascending order, e.g. stored {443, 22, 8080} shows as 22, 443, 8080;
                // add and edit keep this order.
                _portsCollection.Clear();
                foreach (var port in currentPorts.OrderBy(p => p))
                {
                    _portsCollection.Add(new PortDefenderPortItem(port));
                }

                UpdatePortsCountBadge();

                // 2. Configuration UI update
                ChkEnabled.IsChecked        = _config.Enabled;
                TxtMaxAttempts.Text         = _config.MaxAttempts.ToString();
                TxtWindowSeconds.Text       = _config.WindowSeconds.ToString();
                TxtBanDuration.Text         = _config.BanDurationMinutes.ToString();
                ChkAutoEscalate.IsChecked   = _config.AutoEscalate;
                ChkTrustPrivate.IsChecked   = _config.TrustPrivateNetworks;
                // Shown comma-separated; ParseWhitelist also accepts semicolons and line breaks
                // when reading it back.
                TxtWhitelist.Text           = string.Join(", ", _config.WhitelistIps ?? new List<string>());

                if (_initialPort.HasValue)
                {
                    SetStatus("DefenderInitialAddedFormat", _initialPort.Value);
                }
                else
                {
                    SetStatus("DefenderConfigLoaded");
                }
            }
            catch (Exception ex)
            {
                // Ensures Save has an object to write into even when the load failed.
                if (_config is null)
                    _config = new Shared.Models.Firewall.PortDefenderConfigDto();

                SetStatus("DefenderConfigLoadErrorFormat", ex.Message);
            }
            finally
            {
                _isLoading = false;
            }
        }

        private void UpdatePortsCountBadge()
        {
            TxtPortsCountBadge.Text = LocalizationService.Instance.Format("DefenderPortsCountFormat", _portsCollection.Count);
        }

        // ── Port list management ──────────────────────────────────────────────

        private void OnAddPortClick(object sender, RoutedEventArgs e)
        {
            // The current ports are passed as a lazy projection of the collection, read while the
            // dialog is open and before this method inserts anything.
            var existingPorts = _portsCollection.Select(p => p.Port);
            var editWindow = new PortDefenderPortEditWindow(null, existingPorts)
            {
                Owner = this
            };

            if (editWindow.ShowDialog() == true)
            {
                int newPort = editWindow.ResultPort;
                var newItem = new PortDefenderPortItem(newPort);

                // Insert sorted
                int insertIndex = 0;
                // A linear scan to the first port that is not smaller keeps the list ascending,
                // e.g. 22, 80, 443 with new port 100 gives index 2, between 80 and 443.
                while (insertIndex < _portsCollection.Count && _portsCollection[insertIndex].Port < newPort)
                {
                    insertIndex++;
                }
                _portsCollection.Insert(insertIndex, newItem);

                GridProtectedPorts.SelectedItem = newItem;
                UpdatePortsCountBadge();
                SetStatus("DefenderListAddedFormat", newPort, newItem.ServiceName);
            }
        }

        private void OnEditPortClick(object sender, RoutedEventArgs e)
        {
            if (GridProtectedPorts.SelectedItem is PortDefenderPortItem item)
            {
                EditPortItem(item);
            }
            else
            {
                SetStatus("DefenderSelectEdit");
            }
        }

        /// <summary>
        /// Row buttons take their item from DataContext, so they act on their own row whatever the
        /// grid selection is.
        /// </summary>
        private void OnRowEditPortClick(object sender, RoutedEventArgs e)
        {
            if (sender is FrameworkElement fe && fe.DataContext is PortDefenderPortItem item)
            {
                EditPortItem(item);
            }
        }

        private void EditPortItem(PortDefenderPortItem item)
        {
            var existingPorts = _portsCollection.Select(p => p.Port);
            var editWindow = new PortDefenderPortEditWindow(item.Port, existingPorts)
            {
                Owner = this
            };

            if (editWindow.ShowDialog() == true)
            {
                // Captured before UpdatePort changes the item.
                int oldPort = item.Port;
                int newPort = editWindow.ResultPort;

                // If the same port is confirmed, nothing changes and the status is left as it was.
                if (oldPort != newPort)
                {
                    // Update item
                    item.UpdatePort(newPort);

                    // Also update rules list if this port had a custom rule configured
                    if (_config?.Rules != null)
                    {
                        // Rules on the old port are moved to the new one in memory; otherwise
                        // SynchronizeProtectedPorts would drop them on save as belonging to an
                        // unprotected port.
                        foreach (var rule in _config.Rules.Where(rule => rule != null && rule.LocalPort == oldPort))
                        {
                            rule.LocalPort = newPort;
                        }
                    }

                    // Re-sort ports collection
                    var sorted = _portsCollection.OrderBy(p => p.Port).ToList();
                    // The collection is rebuilt with the same item instances, which lets the
                    // edited item be selected again afterwards.
                    _portsCollection.Clear();
                    foreach (var sortedItem in sorted) _portsCollection.Add(sortedItem);

                    GridProtectedPorts.SelectedItem = item;
                    SetStatus("DefenderListMovedFormat", oldPort, newPort, item.ServiceName);
                }
            }
        }

        private void OnDeletePortClick(object sender, RoutedEventArgs e)
        {
            if (GridProtectedPorts.SelectedItem is PortDefenderPortItem item)
            {
                DeletePortItem(item);
            }
            else
            {
                SetStatus("DefenderSelectDelete");
            }
        }

        private void OnRowDeletePortClick(object sender, RoutedEventArgs e)
        {
            if (sender is FrameworkElement fe && fe.DataContext is PortDefenderPortItem item)
            {
                DeletePortItem(item);
            }
        }

        private void DeletePortItem(PortDefenderPortItem item)
        {
            int portToRemove = item.Port;
            string name = item.ServiceName;

            // Only the list entry is removed here; rules for that port are dropped on save by
            // SynchronizeProtectedPorts.
            _portsCollection.Remove(item);
            UpdatePortsCountBadge();

            SetStatus("DefenderListRemovedFormat", portToRemove, name);
        }

        private void OnGridPortsMouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            if (GridProtectedPorts.SelectedItem is PortDefenderPortItem item)
            {
                EditPortItem(item);
            }
        }

        private void OnGridPortsKeyDown(object sender, KeyEventArgs e)
        {
            // Delete is consumed only when a row is selected; otherwise the key passes on.
            if (e.Key == Key.Delete)
            {
                if (GridProtectedPorts.SelectedItem is PortDefenderPortItem item)
                {
                    DeletePortItem(item);
                    e.Handled = true;
                }
            }
        }

        // ── Utils ─────────────────────────────────────────────────────────────

        private static List<string> ParseWhitelist(string text)
        {
            var result = new List<string>();
            // Splits on commas, semicolons and line breaks, trims each part, skips empty parts and
            // drops case-insensitive duplicates, keeping the first spelling, e.g. "a, A; b" gives
            // ["a", "b"]. The entries are not checked as addresses.
            foreach (var part in (text ?? string.Empty).Split(
                       new[] { ',', ';', '\r', '\n' },
                       StringSplitOptions.RemoveEmptyEntries))
            {
                var trimmed = part.Trim();
                if (!string.IsNullOrEmpty(trimmed) &&
                    !result.Contains(trimmed, StringComparer.OrdinalIgnoreCase))
                {
                    result.Add(trimmed);
                }
            }
            return result;
        }

        private static int ParsePositiveInt(string text, int fallback)
        {
            // Zero is accepted; negative or non-numeric text returns the fallback, e.g. "-5" gives
            // the fallback and " 0 " gives 0.
            if (int.TryParse((text ?? string.Empty).Trim(), out int value) && value >= 0)
                return value;
            return fallback;
        }

        /// <summary>
        /// Replaces ProtectedPorts with the distinct ports in ascending order and removes null
        /// rules and rules whose LocalPort is no longer protected, e.g. ports 80, 22, 80 give [22,
        /// 80], and a rule on 443 is removed.
        /// </summary>
        internal static void SynchronizeProtectedPorts(
            Shared.Models.Firewall.PortDefenderConfigDto config,
            IEnumerable<int> ports)
        {
            ArgumentNullException.ThrowIfNull(config);
            ArgumentNullException.ThrowIfNull(ports);

            var protectedPorts = ports.ToHashSet();
            // Validation runs before any assignment, so an out-of-range port throws and leaves the
            // config untouched.
            if (protectedPorts.Any(port => port is < 1 or > 65535))
                throw new ArgumentOutOfRangeException(nameof(ports));

            config.ProtectedPorts = protectedPorts.OrderBy(port => port).ToList();
            config.Rules?.RemoveAll(rule =>
                rule is null || !protectedPorts.Contains(rule.LocalPort));
        }

        // ── Buttons ───────────────────────────────────────────────────────────

        private async void OnSaveClick(object sender, RoutedEventArgs e)
        {
            try
            {
                SetStatus("DefenderConfigSaving");

                // Written into the loaded DTO so the fields this form does not edit keep their
                // loaded values.
                var conf = _config ?? new Shared.Models.Firewall.PortDefenderConfigDto();
                conf.Enabled              = ChkEnabled.IsChecked ?? false;
                // Runs before the numeric fields are parsed; an invalid port throws here and is
                // reported by the catch below.
                SynchronizeProtectedPorts(conf, _portsCollection.Select(port => port.Port));
                conf.MaxAttempts          = ParsePositiveInt(TxtMaxAttempts.Text,    10);
                // A parsed 0 is replaced by the default, so max attempts and window seconds end up
                // at least 1; ban duration may remain 0.
                if (conf.MaxAttempts == 0) conf.MaxAttempts = 10;
                conf.WindowSeconds        = ParsePositiveInt(TxtWindowSeconds.Text,  60);
                if (conf.WindowSeconds == 0) conf.WindowSeconds = 60;
                conf.BanDurationMinutes   = ParsePositiveInt(TxtBanDuration.Text,    15);
                conf.AutoEscalate       = ChkAutoEscalate.IsChecked ?? false;
                conf.TrustPrivateNetworks = ChkTrustPrivate.IsChecked ?? false;
                conf.WhitelistIps       = ParseWhitelist(TxtWhitelist.Text);

                // Any failure the service reports stays in the status line, and the window stays
                // open for correction.
                var result = await _pipeClient.SetPortDefenderConfigAsync(conf);

                if (result.Success)
                {
                    SetStatus("DefenderConfigSaved");
                    DialogResult = true;
                    Close();
                }
                else
                {
                    SetStatus("DefenderConfigSaveFailedFormat", result.Message);
                }
            }
            catch (Exception ex)
            {
                // Exceptions from validation or the pipe call are shown in the status line without
                // closing the window.
                SetStatus("DefenderConfigSaveErrorFormat", ex.Message);
            }
        }

        private void OnCancelClick(object sender, RoutedEventArgs e)
        {
            // Nothing is sent to the service; the list changes and in-memory rule edits are
            // discarded when the window closes.
            DialogResult = false;
            Close();
        }
    }
}
