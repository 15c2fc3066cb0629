/*
 * Shows the network connection history kept by the background service, fetched over a PipeClient,
 * in a grid that the user narrows with a text search and with verdict, period and protocol
 * selectors. Each successful load stores the full list in _allItems, and ApplyFilter rebuilds the
 * grid and summary from that list, so changing a filter never calls the service again. Row actions
 * turn the selected row into a firewall rule or a whitelist or blacklist entry, send it through
 * the same client, and reload the history on success. Which action buttons are enabled depends on
 * the selection and is recomputed after each filter pass and each selection change.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using StartupMonitor.Shared.Models.Firewall;
using StartupMonitor.UI.Services;
using Wpf.Ui.Controls;
using MessageBox = System.Windows.MessageBox;
using MessageBoxButton = System.Windows.MessageBoxButton;
using MessageBoxImage = System.Windows.MessageBoxImage;
using MessageBoxResult = System.Windows.MessageBoxResult;

namespace StartupMonitor.UI.Views.Dialogs;

public partial class ConnectionHistoryWindow : FluentWindow
{
    /// <summary>
    /// Passed in by the caller, and the constructor rejects null; every service call in the window
    /// goes through it.
    /// </summary>
    private readonly PipeClient _pipeClient;
    /// <summary>
    /// Unfiltered result of the last successful load. ApplyFilter only reads it and counts it for
    /// the summary total, so a failed load leaves the previous list in place.
    /// </summary>
    private List<NetworkConnectionHistoryItem> _allItems = new();

    public ConnectionHistoryWindow(PipeClient pipeClient)
    {
        InitializeComponent();
        _pipeClient = pipeClient ?? throw new ArgumentNullException(nameof(pipeClient));

        // The load waits for the Loaded event, so the window is already showing while the request
        // runs.
        Loaded += async (_, _) => await LoadHistoryAsync();
    }

    /// <summary>
    /// Replaces _allItems with a fresh list from the service and re-applies the current filters. If
    /// an exception is thrown, the old data and grid stay, and only the summary text shows the
    /// error message.
    /// </summary>
    private async System.Threading.Tasks.Task LoadHistoryAsync()
    {
        try
        {
            TxtSummary.Text = "Загрузка истории соединений из службы...";
            var items = await _pipeClient.GetConnectionHistoryAsync();
            // A null reply counts as an empty history, so ApplyFilter can still display zero rows
            // and a zero total.
            _allItems = items ?? new List<NetworkConnectionHistoryItem>();
            ApplyFilter();
        }
        catch (Exception ex)
        {
            TxtSummary.Text = "Ошибка загрузки истории: " + ex.Message;
        }
    }

    /// <summary>
    /// Chains lazy Where clauses over _allItems, one for each active filter, so the filters combine
    /// with AND; they are evaluated once, at ToList. Any exception is swallowed and leaves the grid
    /// as it was.
    /// </summary>
    private void ApplyFilter()
    {
        try
        {
            var filtered = _allItems.AsEnumerable();

            // 1. Текстовый поиск
            var search = TxtSearch?.Text?.Trim();
            // A null search box, or blank or whitespace-only input, skips text matching entirely.
            if (!string.IsNullOrWhiteSpace(search))
            {
                // Name, path and address match case-insensitively anywhere in the value, while
                // port and PID match as digit substrings. Searching 44 therefore matches port 443
                // and also PID 1440.
                filtered = filtered.Where(item =>
                    (item.ProcessName?.Contains(search, StringComparison.OrdinalIgnoreCase) ?? false) ||
                    (item.ProcessPath?.Contains(search, StringComparison.OrdinalIgnoreCase) ?? false) ||
                    (item.RemoteAddress?.Contains(search, StringComparison.OrdinalIgnoreCase) ?? false) ||
                    item.RemotePort.ToString().Contains(search) ||
                    item.ProcessId.ToString().Contains(search));
            }

            // 2. Фильтр по вердикту
            var selectedVerdictItem = CmbVerdict?.SelectedItem as ComboBoxItem;
            var selectedVerdict = selectedVerdictItem?.Content?.ToString();
            // An empty selection, or an option whose label starts with "Все", leaves the verdict
            // unfiltered. Labels are compared as exact strings, so a label that matches none of
            // the branches also filters nothing.
            if (!string.IsNullOrWhiteSpace(selectedVerdict) && !selectedVerdict.StartsWith("Все"))
            {
                // Two of the choices cover two verdicts each: the allowed choice also includes
                // Established, and the blocked choice also includes Dropped.
                if (selectedVerdict == "Ожидает алерта")
                    filtered = filtered.Where(i => i.Verdict == NetworkConnectionVerdict.Pending);
                else if (selectedVerdict == "Разрешено")
                    filtered = filtered.Where(i => i.Verdict == NetworkConnectionVerdict.Allowed || i.Verdict == NetworkConnectionVerdict.Established);
                else if (selectedVerdict == "Заблокировано")
                    filtered = filtered.Where(i => i.Verdict == NetworkConnectionVerdict.Blocked || i.Verdict == NetworkConnectionVerdict.Dropped);
                else if (selectedVerdict == "Белый список")
                    filtered = filtered.Where(i => i.Verdict == NetworkConnectionVerdict.Whitelist);
                else if (selectedVerdict == "Чёрный список")
                    filtered = filtered.Where(i => i.Verdict == NetworkConnectionVerdict.Blacklist);
                else if (selectedVerdict == "Создано правило")
                    filtered = filtered.Where(i => i.Verdict == NetworkConnectionVerdict.RuleCreated);
            }

            // 3. Фильтр по периоду
            var selectedPeriodItem = CmbPeriod?.SelectedItem as ComboBoxItem;
            var selectedPeriod = selectedPeriodItem?.Content?.ToString();
            if (!string.IsNullOrWhiteSpace(selectedPeriod) && !selectedPeriod.StartsWith("Все"))
            {
                var now = DateTime.UtcNow; // записи хранятся по UTC
                // The hour and 24-hour windows measure from the UTC Timestamp. An entry 90 minutes
                // old gives TotalHours 1.5, so it is dropped from the hour view but kept in the
                // 24-hour view, and future timestamps give negative hours and pass both. The today
                // choice instead compares the local calendar date of LocalTimestamp with
                // DateTime.Now.
                if (selectedPeriod == "Последний час")
                    filtered = filtered.Where(i => (now - i.Timestamp).TotalHours <= 1);
                else if (selectedPeriod == "Сегодня")
                    filtered = filtered.Where(i => i.LocalTimestamp.Date == DateTime.Now.Date);
                else if (selectedPeriod == "Последние 24 ч")
                    filtered = filtered.Where(i => (now - i.Timestamp).TotalHours <= 24);
            }

            // 4. Фильтр по протоколу
            var protoItem = CmbProtocol?.SelectedItem as ComboBoxItem;
            var selectedProtocol = protoItem?.Content?.ToString();
            // The chosen label is compared case-insensitively with each item's Protocol string, so
            // an item with a null protocol never matches a specific choice.
            if (!string.IsNullOrWhiteSpace(selectedProtocol) && !selectedProtocol.StartsWith("Все"))
            {
                filtered = filtered.Where(i => string.Equals(i.Protocol, selectedProtocol, StringComparison.OrdinalIgnoreCase));
            }

            // Building the list once runs all the filters a single time and gives the grid and the
            // count the same rows, for example "12 из 40", where 40 is the whole loaded set.
            var list = filtered.ToList();
            GridHistory.ItemsSource = list;
            TxtSummary.Text = $"Отображено записей: {list.Count} из {_allItems.Count}";

            // The previous selection may have been filtered out, so button state is refreshed
            // after the grid source changes.
            UpdateButtonsState();
        }
        catch { }
    }

    /// <summary>
    /// Three overloads let the XAML attach the same refilter to routed, selection-change and
    /// text-change events.
    /// </summary>
    private void OnFilterChanged(object sender, RoutedEventArgs e) => ApplyFilter();
    private void OnFilterChanged(object sender, SelectionChangedEventArgs e) => ApplyFilter();
    private void OnFilterChanged(object sender, TextChangedEventArgs e) => ApplyFilter();

    /// <summary>
    /// LoadHistoryAsync catches its own exceptions, so awaiting it here cannot throw out of the
    /// async void handler.
    /// </summary>
    private async void OnRefreshClick(object sender, RoutedEventArgs e)
    {
        await LoadHistoryAsync();
    }

    /// <summary>
    /// Asks for confirmation first. Only a true reply from the service clears the local list, so a
    /// false reply leaves the grid unchanged and shows no message.
    /// </summary>
    private async void OnClearClick(object sender, RoutedEventArgs e)
    {
        var result = MessageBox.Show(
            "Вы действительно хотите полностью очистить журнал истории сетевых подключений?",
            "Подтверждение очистки",
            MessageBoxButton.YesNo,
            MessageBoxImage.Warning);

        if (result != MessageBoxResult.Yes) return;

        try
        {
            var success = await _pipeClient.ClearConnectionHistoryAsync();
            if (success)
            {
                // Clearing locally instead of reloading saves another round trip, and ApplyFilter
                // then reports zero of zero.
                _allItems.Clear();
                ApplyFilter();
            }
        }
        catch (Exception ex)
        {
            MessageBox.Show("Ошибка очистки истории: " + ex.Message, "Startup Monitor", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    private void OnSelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        UpdateButtonsState();
    }

    /// <summary>
    /// Each row action needs a selected history item, and the open-location button also needs a
    /// non-blank ProcessPath.
    /// </summary>
    private void UpdateButtonsState()
    {
        var selected = GridHistory.SelectedItem as NetworkConnectionHistoryItem;
        var hasSelection = selected != null;
        var hasFile = hasSelection && !string.IsNullOrWhiteSpace(selected?.ProcessPath);

        BtnAllowRule.IsEnabled = hasSelection;
        BtnBlockRule.IsEnabled = hasSelection;
        BtnWhitelist.IsEnabled = hasSelection;
        BtnBlacklist.IsEnabled = hasSelection;
        BtnOpenFile.IsEnabled = hasFile;
        BtnCopyIp.IsEnabled = hasSelection;
    }

    /// <summary>
    /// OnOpenLocationClick repeats the selection check and does nothing if the path is blank or the
    /// file no longer exists.
    /// </summary>
    private void OnItemDoubleClick(object sender, MouseButtonEventArgs e)
    {
        if (GridHistory.SelectedItem is NetworkConnectionHistoryItem)
        {
            OnOpenLocationClick(sender, e);
        }
    }

    /// <summary>
    /// Builds an outbound allow rule for the selected process and remote port, sends it to the
    /// service, and reloads on success. A null or unsuccessful result is ignored with no message.
    /// </summary>
    private async void OnCreateAllowRuleClick(object sender, RoutedEventArgs e)
    {
        if (GridHistory.SelectedItem is not NetworkConnectionHistoryItem item) return;
        try
        {
            // Only "UDP", in any letter case, maps to UDP; TCP, null or any other protocol string
            // produces a TCP rule.
            var protocol = string.Equals(item.Protocol, "UDP", StringComparison.OrdinalIgnoreCase) ? FirewallProtocol.UDP : FirewallProtocol.TCP;

            // A remote port of 0 or less becomes the wildcard "*", so a row with port 443 yields
            // "443" and a row with port 0 covers all remote ports. ApplicationName is ProcessPath
            // as it stands, even when blank.
            var rule = new FirewallRuleDto
            {
                Name = $"Allow: {item.ProcessName}",
                ApplicationName = item.ProcessPath,
                Direction = FirewallDirection.Outbound,
                Action = FirewallAction.Allow,
                Protocol = protocol,
                RemotePorts = item.RemotePort > 0 ? item.RemotePort.ToString() : "*",
                Enabled = true
            };

            var result = await _pipeClient.CreateOrUpdateFirewallRuleAsync(rule);
            if (result?.Success == true)
            {
                MessageBox.Show($"Создано разрешающее правило для программы {item.ProcessName}.", "Брандмауэр", MessageBoxButton.OK, MessageBoxImage.Information);
                // Reloading fetches the history from the service again instead of editing the
                // local list.
                await LoadHistoryAsync();
            }
        }
        catch (Exception ex)
        {
            MessageBox.Show("Ошибка создания правила: " + ex.Message, "Ошибка", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    /// <summary>
    /// Follows the same flow as the allow handler and differs only in the Block action, the rule
    /// name prefix and the message.
    /// </summary>
    private async void OnCreateBlockRuleClick(object sender, RoutedEventArgs e)
    {
        if (GridHistory.SelectedItem is not NetworkConnectionHistoryItem item) return;
        try
        {
            var protocol = string.Equals(item.Protocol, "UDP", StringComparison.OrdinalIgnoreCase) ? FirewallProtocol.UDP : FirewallProtocol.TCP;

            var rule = new FirewallRuleDto
            {
                Name = $"Block: {item.ProcessName}",
                ApplicationName = item.ProcessPath,
                Direction = FirewallDirection.Outbound,
                Action = FirewallAction.Block,
                Protocol = protocol,
                RemotePorts = item.RemotePort > 0 ? item.RemotePort.ToString() : "*",
                Enabled = true
            };

            var result = await _pipeClient.CreateOrUpdateFirewallRuleAsync(rule);
            if (result?.Success == true)
            {
                MessageBox.Show($"Создано блокирующее правило для программы {item.ProcessName}.", "Брандмауэр", MessageBoxButton.OK, MessageBoxImage.Information);
                await LoadHistoryAsync();
            }
        }
        catch (Exception ex)
        {
            MessageBox.Show("Ошибка создания правила: " + ex.Message, "Ошибка", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    private async void OnAddToWhitelistClick(object sender, RoutedEventArgs e)
    {
        if (GridHistory.SelectedItem is not NetworkConnectionHistoryItem item) return;
        // The full path is preferred as the list entry; when ProcessPath is blank, the bare
        // process name is sent instead.
        var target = !string.IsNullOrWhiteSpace(item.ProcessPath) ? item.ProcessPath : item.ProcessName;

        try
        {
            var success = await _pipeClient.AddToFirewallWhitelistAsync(target);
            if (success)
            {
                MessageBox.Show($"Программа «{item.ProcessName}» добавлена в белый список сетевого экрана.", "Белый список", MessageBoxButton.OK, MessageBoxImage.Information);
                await LoadHistoryAsync();
            }
        }
        catch (Exception ex)
        {
            MessageBox.Show("Ошибка добавления в белый список: " + ex.Message, "Ошибка", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    /// <summary>
    /// Mirrors the whitelist handler, with the same choice between path and name, but calls the
    /// blacklist operation.
    /// </summary>
    private async void OnAddToBlacklistClick(object sender, RoutedEventArgs e)
    {
        if (GridHistory.SelectedItem is not NetworkConnectionHistoryItem item) return;
        var target = !string.IsNullOrWhiteSpace(item.ProcessPath) ? item.ProcessPath : item.ProcessName;

        try
        {
            var success = await _pipeClient.AddToFirewallBlacklistAsync(target);
            if (success)
            {
                MessageBox.Show($"Программа «{item.ProcessName}» добавлена в чёрный список сетевого экрана.", "Чёрный список", MessageBoxButton.OK, MessageBoxImage.Information);
                await LoadHistoryAsync();
            }
        }
        catch (Exception ex)
        {
            MessageBox.Show("Ошибка добавления в чёрный список: " + ex.Message, "Ошибка", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    /// <summary>
    /// Opens Explorer with the /select switch so the executable is highlighted, quoting the path so
    /// spaces survive. Missing files and start failures are ignored without feedback.
    /// </summary>
    private void OnOpenLocationClick(object sender, RoutedEventArgs e)
    {
        if (GridHistory.SelectedItem is not NetworkConnectionHistoryItem item) return;
        if (string.IsNullOrWhiteSpace(item.ProcessPath)) return;

        try
        {
            if (File.Exists(item.ProcessPath))
            {
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
                {
                    FileName = "explorer.exe",
                    Arguments = $"/select,\"{item.ProcessPath}\"",
                    UseShellExecute = true
                });
            }
        }
        catch { }
    }

    /// <summary>
    /// Copies the remote address of the selected row, and any clipboard exception is swallowed.
    /// </summary>
    private void OnCopyIpClick(object sender, RoutedEventArgs e)
    {
        if (GridHistory.SelectedItem is not NetworkConnectionHistoryItem item) return;
        try
        {
            Clipboard.SetText(item.RemoteAddress);
        }
        catch { }
    }

    /// <summary>
    /// Unlike the copy-IP handler, this one returns before calling SetText when the path is blank.
    /// </summary>
    private void OnCopyPathClick(object sender, RoutedEventArgs e)
    {
        if (GridHistory.SelectedItem is not NetworkConnectionHistoryItem item) return;
        if (string.IsNullOrWhiteSpace(item.ProcessPath)) return;
        try
        {
            Clipboard.SetText(item.ProcessPath);
        }
        catch { }
    }

    private void OnCloseClick(object sender, RoutedEventArgs e)
    {
        Close();
    }
}
