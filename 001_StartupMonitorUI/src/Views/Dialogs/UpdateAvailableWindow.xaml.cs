/*
 * Presents an available update and takes it through two phases with one button. The first click
 * asks the service behind the pipe client to download; once a Ready progress event arrives, the
 * next click asks it to install. Progress events update the panel, status text and button, and the
 * subscription is removed when the window closes. After a successful install request it writes and
 * starts a hidden cmd script that waits for the setup process to finish and relaunches the UI,
 * then closes. Skipping a version reports it through the optional callback.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Windows;
using StartupMonitor.Shared.Models;
using StartupMonitor.UI.Services;

namespace StartupMonitor.UI.Views.Dialogs;

public partial class UpdateAvailableWindow : Wpf.Ui.Controls.FluentWindow
{
    private readonly UpdateInfo _updateInfo;
    private readonly PipeClient _pipeClient;
    private readonly Action<string>? _onVersionSkipped;
    /// <summary>
    /// Switches the action button from download to install; only a Ready progress event sets it.
    /// </summary>
    private bool _isReadyToInstall = false;

    public UpdateAvailableWindow(UpdateInfo updateInfo, PipeClient pipeClient, Action<string>? onVersionSkipped = null)
    {
        InitializeComponent();
        _updateInfo = updateInfo;
        _pipeClient = pipeClient;
        _onVersionSkipped = onVersionSkipped;

        PopulateData();

        _pipeClient.UpdateProgressReceived += OnUpdateProgressReceived;
        // Unsubscribing on close stops the pipe client from calling into a closed window and
        // keeping it referenced.
        Closed += (_, _) => _pipeClient.UpdateProgressReceived -= OnUpdateProgressReceived;
    }

    private void PopulateData()
    {
        string labelVer = $"Startup Monitor v{_updateInfo.Version}";
        if (_updateInfo.IsNewerByDate) labelVer += " (Обновлённый билд)";
        TxtNewVersion.Text = labelVer;

        // The installer date is preferred when present, otherwise the release date, shown in local
        // time.
        DateTime displayDate = _updateInfo.InstallerDate ?? _updateInfo.ReleaseDate;
        string dateStr = displayDate.ToLocalTime().ToString("dd.MM.yyyy HH:mm");
        string currentVer = string.IsNullOrEmpty(_updateInfo.CurrentVersion) ? "1.4.0" : _updateInfo.CurrentVersion;

        if (_updateInfo.IsNewerByDate)
            TxtSubtitle.Text = $"Инсталлятор обновлен: {dateStr} • Текущая версия: v{currentVer}";
        else
            TxtSubtitle.Text = $"Опубликовано: {dateStr} • Текущая версия: v{currentVer}";

        TxtChangelog.Text = string.IsNullOrWhiteSpace(_updateInfo.Changelog)
            ? "Информация об изменениях не предоставлена автором релиза."
            : _updateInfo.Changelog;
    }

    private void OnUpdateProgressReceived(object? sender, UpdateProgressInfo progress)
    {
        // Invoke runs the update on the window's UI thread, because progress events may be raised
        // from another thread.
        Dispatcher.Invoke(() =>
        {
            DownloadProgressPanel.Visibility = Visibility.Visible;
            // Bar and percent update for every status, including ones not handled below, which
            // leave the status text unchanged.
            ProgressBarDownload.Value = progress.Percent;
            TxtProgressPercent.Text = $"{progress.Percent}%";

            if (progress.Status == "Downloading")
            {
                // Bytes are shown as binary megabytes with one decimal, e.g. 5,242,880 bytes
                // becomes 5.0.
                string downloadedMb = (progress.BytesDownloaded / (1024.0 * 1024.0)).ToString("0.0");
                string totalMb = (progress.TotalBytes / (1024.0 * 1024.0)).ToString("0.0");
                string speedMb = (progress.SpeedBytesPerSec / (1024.0 * 1024.0)).ToString("0.0");
                TxtProgressStatus.Text = $"Загрузка: {downloadedMb} МБ из {totalMb} МБ ({speedMb} МБ/с)...";
            }
            else if (progress.Status == "Verifying")
            {
                TxtProgressStatus.Text = "Проверка контрольной суммы SHA-256...";
            }
            else if (progress.Status == "Ready")
            {
                _isReadyToInstall = true;
                TxtProgressStatus.Text = "Обновление готово к установке!";
                // Re-enabling here ends the wait started by the download click; the next click
                // takes the install branch.
                BtnUpdateAction.IsEnabled = true;
                BtnUpdateAction.Content = LocalizationService.Instance.InstallAndRestartButton;
            }
            else if (progress.Status == "Failed")
            {
                TxtProgressStatus.Text = $"Ошибка: {progress.ErrorMessage ?? "Не удалось скачать обновление."}";
                // The ready flag stays false, so the next click retries the download.
                BtnUpdateAction.IsEnabled = true;
                BtnUpdateAction.Content = LocalizationService.Instance.UpdateNowButton;
            }
        });
    }

    private async void OnUpdateActionClick(object sender, RoutedEventArgs e)
    {
        if (_isReadyToInstall)
        {
            BtnUpdateAction.IsEnabled = false;
            var (success, msg) = await _pipeClient.InstallUpdateAsync();
            // A failed install request keeps the window open and re-enables the button for another
            // attempt.
            if (!success)
            {
                MessageBox.Show(this, msg, "Startup Monitor", MessageBoxButton.OK, MessageBoxImage.Error);
                BtnUpdateAction.IsEnabled = true;
                return;
            }

            // Запускаем временный WATCHDOG-скрипт на cmd для гарантии перезапуска UI после окончания тихой установки
            try
            {
                // Falls back to the application folder when the process path is unavailable.
                string uiPath = Environment.ProcessPath ?? Path.Combine(AppContext.BaseDirectory, "StartupMonitor.UI.exe");
                // TickCount in the name keeps repeated runs from reusing the same temp file.
                string scriptPath = Path.Combine(Path.GetTempPath(), $"StartupMonitor_UI_Watchdog_{Environment.TickCount}.cmd");
                // The script polls up to 60 times, one second apart, for a setup process. If one
                // appears, it waits in two-second steps until it exits, then pauses three seconds;
                // if none appears, it goes straight to launch. It starts the UI minimized only
                // when no UI process is running, then deletes itself.
                string scriptContent = 
                    "@echo off\r\n" +
                    "rem Сторожевой скрипт для ожидания завершения обновления и перезапуска StartupMonitor.UI\r\n" +
                    "setlocal\r\n" +
                    "for /l %%i in (1,1,60) do (\r\n" +
                    "    tasklist /fi \"imagename eq StartupMonitorSetup*\" | find /i \"StartupMonitorSetup\" >nul && goto found\r\n" +
                    "    timeout /t 1 /nobreak >nul\r\n" +
                    ")\r\n" +
                    "goto launch\r\n" +
                    ":found\r\n" +
                    ":loop\r\n" +
                    "tasklist /fi \"imagename eq StartupMonitorSetup*\" | find /i \"StartupMonitorSetup\" >nul && (\r\n" +
                    "    timeout /t 2 /nobreak >nul\r\n" +
                    "    goto loop\r\n" +
                    ")\r\n" +
                    "timeout /t 3 /nobreak >nul\r\n" +
                    ":launch\r\n" +
                    $"tasklist /fi \"imagename eq StartupMonitor.UI.exe\" | find /i \"StartupMonitor.UI.exe\" >nul || start \"\" \"{uiPath}\" --minimized\r\n" +
                    "rem Самоудаление временного файла скрипта\r\n" +
                    "(goto) 2>nul & del \"%~f0\"\r\n";

                File.WriteAllText(scriptPath, scriptContent, Encoding.ASCII);

                var startInfo = new ProcessStartInfo
                {
                    FileName = "cmd.exe",
                    Arguments = $"/c \"{scriptPath}\"",
                    CreateNoWindow = true,
                    UseShellExecute = false,
                    WindowStyle = ProcessWindowStyle.Hidden
                };
                // The script is started without waiting; any failure to write or start it is
                // swallowed and the window still closes.
                Process.Start(startInfo);
            }
            catch
            {
                // Ошибки создания скрипта игнорируем
            }

            // Закрываем свое окно обновления
            Close();
        }
        else
        {
            BtnUpdateAction.IsEnabled = false;
            DownloadProgressPanel.Visibility = Visibility.Visible;
            TxtProgressStatus.Text = "Подключение к серверу GitHub...";
            ProgressBarDownload.Value = 0;
            TxtProgressPercent.Text = "0%";

            // After a successful start the button stays disabled until a Ready or Failed progress
            // event re-enables it.
            bool success = await _pipeClient.DownloadUpdateAsync();
            if (!success)
            {
                TxtProgressStatus.Text = "Не удалось запустить процесс загрузки.";
                BtnUpdateAction.IsEnabled = true;
            }
        }
    }

    private void OnRemindLaterClick(object sender, RoutedEventArgs e)
    {
        Close();
    }

    private void OnSkipVersionClick(object sender, RoutedEventArgs e)
    {
        // The caller decides how the skipped version is kept; without a callback the window just
        // closes.
        _onVersionSkipped?.Invoke(_updateInfo.Version);
        Close();
    }
}
