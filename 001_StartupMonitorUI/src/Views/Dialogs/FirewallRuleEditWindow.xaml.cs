/*
 * A WPF dialog for creating a new Windows firewall rule or editing an existing one, which it then
 * sends to the service through PipeClient. The constructor either fills the controls from a given
 * FirewallRuleDto or resets them to defaults, then sets the header text. On save, BuildRule turns
 * the controls into a DTO. The rule then passes three checks in order: a non-blank name, a
 * confirmation when ports are given for a protocol other than TCP or UDP, and a per-address check
 * of remote addresses on block rules. Only a reply with Success closes the window with
 * DialogResult true.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using StartupMonitor.Shared.Models.Firewall;
using StartupMonitor.UI.Services;

namespace StartupMonitor.UI.Views.Dialogs;

/// <summary>
/// Окно создания и редактирования одного правила брандмауэра Windows (через службу по пайпу).
/// </summary>
public partial class FirewallRuleEditWindow : Wpf.Ui.Controls.FluentWindow
{
    /// <summary>
    /// Used only by OnSaveClick to send the finished rule.
    /// </summary>
    private readonly PipeClient _pipeClient;
    /// <summary>
    /// Null means create mode. It is read only in the constructor to pick between filling and
    /// defaults and to choose the title.
    /// </summary>
    private readonly FirewallRuleDto? _existingRule;

    public FirewallRuleEditWindow(PipeClient pipeClient, FirewallRuleDto? existingRule = null)
    {
        this.InitializeComponent();

        this._pipeClient = pipeClient;
        this._existingRule = existingRule;

        if (this._existingRule != null)
        {
            this.FillFromRule(this._existingRule);
        }
        else
        {
            this.SetSafeDefaults();
        }

        this.UpdateTitle(this._existingRule != null);
    }

    /// <summary>
    /// The same text goes to the window title, the title bar control and the header text block.
    /// </summary>
    private void UpdateTitle(bool isEdit)
    {
        var headerText = isEdit ? "Редактирование правила" : "Создание правила брандмауэра";
        this.Title = headerText;
        this.TitleBar.Title = headerText;
        this.TxtHeaderTitle.Text = headerText;
    }

    /// <summary>
    /// Create-mode defaults are a blocking, inbound, any-protocol rule for all three profiles,
    /// enabled, with every text box empty.
    /// </summary>
    private void SetSafeDefaults()
    {
        this.TxtName.Text = string.Empty;
        this.TxtDescription.Text = string.Empty;

        this.RadioBlock.IsChecked = true;
        this.RadioAllow.IsChecked = false;

        this.RadioInbound.IsChecked = true;
        this.RadioOutbound.IsChecked = false;

        this.SelectProtocol(FirewallProtocol.Any);
        this.TxtLocalPorts.Text = string.Empty;
        this.TxtRemotePorts.Text = string.Empty;
        this.TxtRemoteAddresses.Text = string.Empty;
        this.TxtApplicationPath.Text = string.Empty;
        this.TxtServiceName.Text = string.Empty;

        this.ChkDomain.IsChecked = true;
        this.ChkPrivate.IsChecked = true;
        this.ChkPublic.IsChecked = true;
        this.ChkEnabled.IsChecked = true;

        this.TxtStatus.Text = string.Empty;
    }

    private void FillFromRule(FirewallRuleDto rule)
    {
        this.TxtName.Text = rule.Name;
        // The name box is locked in edit mode, so BuildRule sends back the name the rule was
        // loaded with.
        this.TxtName.IsEnabled = false;
        this.TxtDescription.Text = rule.Description;

        this.RadioAllow.IsChecked = rule.Action == FirewallAction.Allow;
        // Any action other than Allow is shown as Block, and below, any direction other than
        // Outbound is shown as Inbound.
        this.RadioBlock.IsChecked = rule.Action != FirewallAction.Allow;

        this.RadioInbound.IsChecked = rule.Direction != FirewallDirection.Outbound;
        this.RadioOutbound.IsChecked = rule.Direction == FirewallDirection.Outbound;

        this.SelectProtocol(rule.Protocol);
        // The "*" wildcard is shown as an empty box, and BuildRule turns an empty box back into
        // "*", so an unchanged wildcard survives a round trip.
        this.TxtLocalPorts.Text = rule.LocalPorts == "*" ? string.Empty : rule.LocalPorts;
        this.TxtRemotePorts.Text = rule.RemotePorts == "*" ? string.Empty : rule.RemotePorts ?? string.Empty;
        this.TxtRemoteAddresses.Text = rule.RemoteAddresses == "*" ? string.Empty : rule.RemoteAddresses;
        this.TxtApplicationPath.Text = rule.ApplicationPath ?? string.Empty;
        this.TxtServiceName.Text = rule.ServiceName ?? string.Empty;

        this.ChkDomain.IsChecked = rule.Profiles.HasFlag(FirewallProfile.Domain);
        this.ChkPrivate.IsChecked = rule.Profiles.HasFlag(FirewallProfile.Private);
        this.ChkPublic.IsChecked = rule.Profiles.HasFlag(FirewallProfile.Public);
        this.ChkEnabled.IsChecked = rule.Enabled;
        this.TxtStatus.Text = string.Empty;
    }

    /// <summary>
    /// Matches combo items by comparing their Tag text with the enum's integer value as text. If no
    /// item matches, it selects the first item.
    /// </summary>
    private void SelectProtocol(FirewallProtocol protocol)
    {
        var target = (int)protocol;
        foreach (var item in this.CmbProtocol.Items.OfType<ComboBoxItem>())
        {
            if (item.Tag?.ToString() == target.ToString())
            {
                this.CmbProtocol.SelectedItem = item;
                return;
            }
        }

        this.CmbProtocol.SelectedIndex = 0;
    }

    /// <summary>
    /// Returns Any if nothing is selected, the selection is not a ComboBoxItem, or its Tag is
    /// missing or not an integer.
    /// </summary>
    private FirewallProtocol GetSelectedProtocol()
    {
        if (this.CmbProtocol.SelectedItem is ComboBoxItem item)
        {
            if (int.TryParse(item.Tag?.ToString(), out var value))
            {
                return (FirewallProtocol)value;
            }
        }

        return FirewallProtocol.Any;
    }

    private FirewallRuleDto BuildRule()
    {
        // Starts with all three profiles. If every box is unchecked, combined stays 0 and the rule
        // gets all profiles rather than none.
        var profile = FirewallProfile.Domain
                      | FirewallProfile.Private
                      | FirewallProfile.Public;

        var combined = (this.ChkDomain.IsChecked == true ? FirewallProfile.Domain : 0) |
                       (this.ChkPrivate.IsChecked == true ? FirewallProfile.Private : 0) |
                       (this.ChkPublic.IsChecked == true ? FirewallProfile.Public : 0);

        if (combined != 0)
        {
            profile = combined;
        }

        // Trimmed. An empty result is stored as "*" below, while blank application path and
        // service name become null instead.
        var localPorts = this.TxtLocalPorts.Text.Trim();
        var remotePorts = this.TxtRemotePorts.Text.Trim();
        var remoteAddresses = this.TxtRemoteAddresses.Text.Trim();

        return new FirewallRuleDto
        {
            Name = this.TxtName.Text.Trim(),
            Description = this.TxtDescription.Text.Trim(),
            Direction = this.RadioOutbound.IsChecked == true ? FirewallDirection.Outbound : FirewallDirection.Inbound,
            Action = this.RadioAllow.IsChecked == true ? FirewallAction.Allow : FirewallAction.Block,
            Protocol = this.GetSelectedProtocol(),
            LocalPorts = string.IsNullOrEmpty(localPorts) ? "*" : localPorts,
            RemotePorts = string.IsNullOrEmpty(remotePorts) ? "*" : remotePorts,
            RemoteAddresses = string.IsNullOrEmpty(remoteAddresses) ? "*" : remoteAddresses,
            ApplicationPath = string.IsNullOrWhiteSpace(this.TxtApplicationPath.Text) ? null : this.TxtApplicationPath.Text.Trim(),
            ServiceName = string.IsNullOrWhiteSpace(this.TxtServiceName.Text) ? null : this.TxtServiceName.Text.Trim(),
            Enabled = this.ChkEnabled.IsChecked == true,
            Profiles = profile,
        };
    }

    /// <summary>
    /// Only the name is required; the other fields are sent as built.
    /// </summary>
    private string? Validate(FirewallRuleDto rule)
    {
        if (string.IsNullOrWhiteSpace(rule.Name))
        {
            return "Укажите имя правила.";
        }

        return null;
    }

    /// <summary>
    /// Возвращает false, если администратор отменил сохранение из-за предупреждения о портах у протокола без них.
    /// </summary>
    private bool EnsurePortsMatchProtocol(FirewallRuleDto rule)
    {
        // A port field counts as filled only if it is neither "*" nor blank. Example: protocol Any
        // with local ports "80" gives portsOnlyValid false and hasPorts true, so the prompt
        // appears.
        var portsOnlyValid = rule.Protocol is FirewallProtocol.Tcp or FirewallProtocol.Udp;
        var hasPorts = (rule.LocalPorts != "*" && !string.IsNullOrWhiteSpace(rule.LocalPorts))
                       || (rule.RemotePorts != "*" && !string.IsNullOrWhiteSpace(rule.RemotePorts));
        if (portsOnlyValid || !hasPorts)
        {
            return true;
        }

        // No is the default button. Declining returns false, and OnSaveClick stops without a
        // status message.
        var accepted = System.Windows.MessageBox.Show(
            this,
            LocalizationService.Instance.FwPortsOnlyTcpUdpMsg,
            LocalizationService.Instance.FwPortsOnlyTcpUdpTitle,
            MessageBoxButton.YesNo,
            MessageBoxImage.Warning,
            MessageBoxResult.No) == MessageBoxResult.Yes;
        if (!accepted)
        {
            return false;
        }

        // Clears the ports on the same DTO that OnSaveClick goes on to send, and empties the boxes
        // so the form matches what is saved.
        rule.LocalPorts = "*";
        rule.RemotePorts = "*";
        this.TxtLocalPorts.Text = string.Empty;
        this.TxtRemotePorts.Text = string.Empty;
        return true;
    }

    /// <summary>
    /// Only block rules with specific remote addresses are checked. Returns the reason from the
    /// first address that FirewallGuard rejects, or null.
    /// </summary>
    private static string? ValidateBlockableAddresses(FirewallRuleDto rule)
    {
        if (rule.Action != FirewallAction.Block)
        {
            return null;
        }

        if (string.IsNullOrWhiteSpace(rule.RemoteAddresses) || rule.RemoteAddresses.Trim() == "*")
        {
            return null;
        }

        foreach (var raw in rule.RemoteAddresses.Split(new[] { ',', ';', ' ', '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries))
        {
            var address = raw.Trim();
            if (string.IsNullOrEmpty(address) || address == "*")
            {
                continue;
            }

            if (!FirewallGuard.IsBlockableAddress(address, out var reason))
            {
                return reason;
            }
        }

        return null;
    }

    private void OnBrowseAppClick(object sender, RoutedEventArgs e)
    {
        var dialog = new Microsoft.Win32.OpenFileDialog
        {
            Filter = "Исполняемые файлы (*.exe)|*.exe|Все файлы (*.*)|*.*",
            CheckFileExists = true,
            Title = "Выбор программы для правила брандмауэра"
        };
        // The path changes only when the user confirms a file; cancelling keeps the old text.
        if (dialog.ShowDialog(this) == true)
        {
            this.TxtApplicationPath.Text = dialog.FileName;
        }
    }

    /// <summary>
    /// The catch puts any exception from building, the prompts or the pipe call into the status
    /// line, and the window stays open.
    /// </summary>
    private async void OnSaveClick(object sender, RoutedEventArgs e)
    {
        try
        {
            var rule = this.BuildRule();
            var error = this.Validate(rule);
            if (error != null)
            {
                this.TxtStatus.Text = error;
                System.Windows.MessageBox.Show(this, error, "Проверка правила", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            if (!this.EnsurePortsMatchProtocol(rule))
            {
                return;
            }

            var guardMessage = ValidateBlockableAddresses(rule);
            if (guardMessage != null)
            {
                this.TxtStatus.Text = guardMessage;
                System.Windows.MessageBox.Show(this, guardMessage, LocalizationService.Instance.FwSelfBlockGuardTitle, MessageBoxButton.OK, MessageBoxImage.Error);
                return;
            }

            // Set before the await so the status shows while the service call is pending.
            this.TxtStatus.Text = "Сохранение...";
            var result = await this._pipeClient.CreateOrUpdateFirewallRuleAsync(rule);
            // A null reply or Success false keeps the dialog open for another attempt.
            if (result != null && result.Success)
            {
                this.DialogResult = true;
                this.Close();
                return;
            }

            // Shows the service's message if there is one, otherwise a generic text about no
            // confirmation.
            this.TxtStatus.Text = result?.Message ?? "Служба не подтвердила сохранение правила.";
        }
        catch (Exception ex)
        {
            this.TxtStatus.Text = $"Ошибка сохранения: {ex.Message}";
        }
    }

    private void OnCancelClick(object sender, RoutedEventArgs e)
    {
        // Reports cancellation to the caller of ShowDialog.
        this.DialogResult = false;
        this.Close();
    }
}
