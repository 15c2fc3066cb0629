/*
 * Shows the modules and handles of one process in a dialog, fetched over the pipe client and
 * filtered locally. LoadDataAsync asks for both lists in one call, stores them as the unfiltered
 * source, fills the counters and then calls ApplyFilter, which rebuilds both grids from those
 * lists on every search keystroke. The module grid's context actions act on the selected row:
 * copying text, revealing the file in Explorer, or hashing the file with SHA-256 and opening a
 * reputation lookup page in the browser. All status messages go to one status line.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Threading.Tasks;
using System.Windows;
using Wpf.Ui.Controls;
using StartupMonitor.Shared.Diagnostics;
using StartupMonitor.Shared.Models;
using StartupMonitor.UI.Services;

namespace StartupMonitor.UI.Views.Dialogs;

public partial class ProcessModulesWindow : FluentWindow
{
    private readonly ProcessInfo _targetProcess;
    private readonly PipeClient _pipeClient;
    /// <summary>
    /// These hold the full result of the last successful load. Filtering never changes them; it
    /// only builds new lists for the grids from them, and a failed load leaves the previous
    /// contents in place.
    /// </summary>
    private List<ProcessModuleInfo> _allModules = new();
    private List<ProcessHandleInfo> _allHandles = new();
    /// <summary>
    /// Set before the first await and cleared in finally, so a Refresh click while a request is
    /// pending returns at once instead of starting a second request.
    /// </summary>
    private bool _isLoading;

    /// <summary>
    /// The title text combines the process name, its PID and the localized dialog title.
    /// </summary>
    public string WindowTitle => $"{_targetProcess.ProcessName} (PID: {_targetProcess.Pid}) — {StartupMonitor.UI.Services.LocalizationService.Instance.ProcessModulesTitle}";

    public ProcessModulesWindow(ProcessInfo targetProcess, PipeClient pipeClient)
    {
        InitializeComponent();

        _targetProcess = targetProcess;
        _pipeClient = pipeClient;

        // Заполняем шапку информации
        TxtProcessName.Text = _targetProcess.ProcessName;
        TxtProcessPid.Text = $"PID: {_targetProcess.Pid}";
        // An empty or missing path is shown as a placeholder rather than a blank field.
        TxtExecutablePath.Text = !string.IsNullOrEmpty(_targetProcess.FilePath)
            ? _targetProcess.FilePath
            : "(путь неизвестен)";

        // A constructor cannot await, so the first load starts once the window has been loaded.
        Loaded += async (_, _) => await LoadDataAsync();
    }

    private async Task LoadDataAsync()
    {
        if (_isLoading) return;
        _isLoading = true;

        // Используем профилировщик для измерения скорости загрузки модулей и дескрипторов
        using var _ = ExecutionProfiler.Measure("UI.Modules.LoadData");

        try
        {
            TxtStatus.Text = "Загрузка модулей и дескрипторов...";
            var response = await _pipeClient.GetProcessModulesAsync(_targetProcess.Pid, includeHandles: true);

            // A null response, or one with Success false, falls through to the error branch and
            // leaves the counters and grids as they were.
            if (response != null && response.Success)
            {
                // Missing lists become empty lists, so the counters and the filter below never see
                // null.
                _allModules = response.Modules ?? new List<ProcessModuleInfo>();
                _allHandles = response.Handles ?? new List<ProcessHandleInfo>();

                // Обновляем счетчики
                TxtTotalModulesCount.Text = _allModules.Count.ToString();
                TxtSignedModulesCount.Text = _allModules.Count(m => m.IsSigned).ToString();
                // This count includes signed modules that sit in a temp path, so it can overlap
                // the signed count. With 10 modules, 8 signed and one of those in a temp path, the
                // counters read 8 signed and 3 here.
                TxtUnsignedModulesCount.Text = _allModules.Count(m => !m.IsSigned || m.IsTempPath).ToString();
                TxtHandlesCount.Text = _allHandles.Count.ToString();

                // The current search text is reapplied, so a refresh keeps the user's filter.
                ApplyFilter();
                TxtStatus.Text = $"Обновлено в {DateTime.Now:HH:mm:ss} • Модулей: {_allModules.Count}, Дескрипторов: {_allHandles.Count}";
            }
            else
            {
                // The server's own error message is preferred when present.
                TxtStatus.Text = response?.ErrorMessage ?? "Не удалось получить список модулей.";
            }
        }
        catch (Exception ex)
        {
            TxtStatus.Text = $"Ошибка загрузки: {ex.Message}";
        }
        finally
        {
            _isLoading = false;
        }
    }

    /// <summary>
    /// Фильтрация таблиц по тексту поиска в реальном времени.
    /// </summary>
    private void ApplyFilter()
    {
        // Null text becomes empty and surrounding spaces are ignored, so a blank or all-space
        // search shows every row.
        string filter = TxtSearch.Text?.Trim() ?? string.Empty;

        // 1. Фильтруем модули
        IEnumerable<ProcessModuleInfo> filteredModules = _allModules;
        if (!string.IsNullOrEmpty(filter))
        {
            filteredModules = filteredModules.Where(m =>
                m.ModuleName.Contains(filter, StringComparison.OrdinalIgnoreCase) ||
                m.FilePath.Contains(filter, StringComparison.OrdinalIgnoreCase) ||
                (!string.IsNullOrEmpty(m.FileDescription) && m.FileDescription.Contains(filter, StringComparison.OrdinalIgnoreCase)) ||
                (!string.IsNullOrEmpty(m.SignerName) && m.SignerName.Contains(filter, StringComparison.OrdinalIgnoreCase)) ||
                (!string.IsNullOrEmpty(m.CompanyName) && m.CompanyName.Contains(filter, StringComparison.OrdinalIgnoreCase)) ||
                m.BaseAddress.Contains(filter, StringComparison.OrdinalIgnoreCase)
            );
        }

        // The query is materialized once, so the grid and the empty-panel check use the same
        // snapshot instead of evaluating the query twice.
        var moduleList = filteredModules.ToList();
        GridModules.ItemsSource = moduleList;
        PanelEmptyModules.Visibility = moduleList.Count == 0 ? Visibility.Visible : Visibility.Collapsed;

        // 2. Фильтруем хэндлы/дескрипторы
        IEnumerable<ProcessHandleInfo> filteredHandles = _allHandles;
        if (!string.IsNullOrEmpty(filter))
        {
            // Handles match by name, type or value text, all case-insensitively.
            filteredHandles = filteredHandles.Where(h =>
                h.Name.Contains(filter, StringComparison.OrdinalIgnoreCase) ||
                h.HandleType.Contains(filter, StringComparison.OrdinalIgnoreCase) ||
                h.HandleValue.Contains(filter, StringComparison.OrdinalIgnoreCase)
            );
        }

        var handleList = filteredHandles.ToList();
        GridHandles.ItemsSource = handleList;
        PanelEmptyHandles.Visibility = handleList.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
    }

    private void OnSearchTextChanged(object sender, System.Windows.Controls.TextChangedEventArgs e)
    {
        ApplyFilter();
    }

    private async void OnRefreshClick(object sender, RoutedEventArgs e)
    {
        await LoadDataAsync();
    }

    private void OnOpenLocationClick(object sender, RoutedEventArgs e)
    {
        if (GridModules.SelectedItem is ProcessModuleInfo m && !string.IsNullOrEmpty(m.FilePath))
        {
            // A path that no longer exists on disk is ignored silently, with no status message.
            if (File.Exists(m.FilePath))
            {
                try
                {
                    // The /select switch opens the containing folder with the file highlighted.
                    // The path is quoted so spaces in it do not split the argument.
                    System.Diagnostics.Process.Start("explorer.exe", $"/select,\"{m.FilePath}\"");
                }
                catch (Exception ex)
                {
                    TxtStatus.Text = $"Ошибка открытия проводника: {ex.Message}";
                }
            }
        }
    }

    private void OnCopyPathClick(object sender, RoutedEventArgs e)
    {
        if (GridModules.SelectedItem is ProcessModuleInfo m && !string.IsNullOrEmpty(m.FilePath))
        {
            Clipboard.SetText(m.FilePath);
            TxtStatus.Text = $"Путь скопирован в буфер: {m.FilePath}";
        }
    }

    private void OnCopyNameClick(object sender, RoutedEventArgs e)
    {
        if (GridModules.SelectedItem is ProcessModuleInfo m && !string.IsNullOrEmpty(m.ModuleName))
        {
            Clipboard.SetText(m.ModuleName);
            TxtStatus.Text = $"Имя модуля скопировано в буфер: {m.ModuleName}";
        }
    }

    private void OnCheckKasperskyClick(object sender, RoutedEventArgs e)
    {
        if (GridModules.SelectedItem is ProcessModuleInfo m && !string.IsNullOrEmpty(m.FilePath))
        {
            // The file is hashed synchronously on the UI thread before the browser opens. A null
            // hash makes the lookup fall back to the site's start page.
            string sha256 = GetFileSha256(m.FilePath);
            string url = !string.IsNullOrEmpty(sha256)
                ? $"https://opentip.kaspersky.com/{sha256}"
                : $"https://opentip.kaspersky.com/";

            try
            {
                // UseShellExecute lets the shell open the URL in the default browser. On modern
                // .NET it defaults to false, and a URL cannot be started as an executable.
                Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });
            }
            catch { }
        }
    }

    private void OnCheckVirusTotalClick(object sender, RoutedEventArgs e)
    {
        if (GridModules.SelectedItem is ProcessModuleInfo m && !string.IsNullOrEmpty(m.FilePath))
        {
            string sha256 = GetFileSha256(m.FilePath);
            string url = !string.IsNullOrEmpty(sha256)
                ? $"https://www.virustotal.com/gui/file/{sha256}"
                : $"https://www.virustotal.com/";

            try
            {
                Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });
            }
            catch { }
        }
    }

    private void OnCopyHandleNameClick(object sender, RoutedEventArgs e)
    {
        if (GridHandles.SelectedItem is ProcessHandleInfo h && !string.IsNullOrEmpty(h.Name))
        {
            Clipboard.SetText(h.Name);
            TxtStatus.Text = $"Имя дескриптора скопировано: {h.Name}";
        }
    }

    private void OnCloseClick(object sender, RoutedEventArgs e)
    {
        Close();
    }

    /// <summary>
    /// Вспомогательный метод вычисления SHA-256 хеша файла.
    /// </summary>
    private static string? GetFileSha256(string path)
    {
        // A missing file returns null without an exception.
        if (!File.Exists(path))
            return null;

        try
        {
            using var stream = File.OpenRead(path);
            using var sha256 = SHA256.Create();
            byte[] hash = sha256.ComputeHash(stream);
            // Convert.ToHexString yields uppercase, so the 32-byte hash becomes 64 lowercase hex
            // characters for the lookup URLs.
            return Convert.ToHexString(hash).ToLowerInvariant();
        }
        catch
        {
            // Any read failure, such as a locked or access-denied file, also yields null.
            return null;
        }
    }

}
