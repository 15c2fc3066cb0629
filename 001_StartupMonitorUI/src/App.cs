using System.Globalization;
using System.IO;
using System.Windows;
using StartupMonitor.UI.Services;
using StartupMonitor.UI.ViewModels;
using StartupMonitor.UI.Views;
using Wpf.Ui.Appearance;
using Forms = System.Windows.Forms;

namespace StartupMonitor.UI;

/// <summary>
/// The UI's start: builds the application with its theme brushes, shows the main window and owns
/// the tray icon that shows notification balloons and brings the window back.
/// </summary>
public class App : Application
{
    private static readonly object LogLock = new();
    private static readonly string LogPath = Path.Combine(AppContext.BaseDirectory, "logs", "ui-debug.log");

    private Forms.NotifyIcon? _trayIcon;
    private string? _balloonEntryId;

    /// <summary>Started with --minimized (autostart, after an update): the window starts minimized.</summary>
    public static bool IsMinimized { get; private set; }

    [STAThread]
    public static void Main(string[] args)
    {
        IsMinimized = args.Any(a => string.Equals(a, "--minimized", StringComparison.OrdinalIgnoreCase));
        Log($"App: запуск {Environment.ProcessPath} (PID {Environment.ProcessId}), IsMinimized={IsMinimized}");

        var app = new App { ShutdownMode = ShutdownMode.OnMainWindowClose };
        // The saved language, and the theme brushes every window asks for by DynamicResource, are
        // applied before the window exists ("system" starts dark; the view model follows Windows).
        LocalizationService.Instance.ChangeLanguage(MainViewModel.LoadLanguageFromFile());
        ThemeService.ApplyTheme(MainViewModel.LoadThemeFromFile() == "light" ? ApplicationTheme.Light : ApplicationTheme.Dark);
        app.DispatcherUnhandledException += (_, e) => Log($"App: необработанное исключение: {e.Exception}");

        var window = new MainWindow();
        app.CreateTrayIcon();
        app.Run(window);
    }

    protected override void OnExit(ExitEventArgs e)
    {
        if (_trayIcon != null)
        {
            _trayIcon.Visible = false;
            _trayIcon.Dispose();
            _trayIcon = null;
        }
        Log($"App: выход (код {e.ApplicationExitCode})");
        base.OnExit(e);
    }

    /// <summary>
    /// Appends one line "yyyy-MM-dd HH:mm:ss.fff [thread] text" to logs/ui-debug.log beside the exe,
    /// the format LogReaderService reads back. Never throws.
    /// </summary>
    public static void Log(string message)
    {
        try
        {
            var stamp = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff", CultureInfo.InvariantCulture);
            var line = $"{stamp} [{Environment.CurrentManagedThreadId}] {message}{Environment.NewLine}";
            lock (LogLock)
            {
                Directory.CreateDirectory(Path.GetDirectoryName(LogPath)!);
                File.AppendAllText(LogPath, line);
            }
        }
        catch
        {
            // Logging must never break the UI.
        }
    }

    /// <summary>
    /// Shows a balloon from the tray icon. A click on the balloon restores the window and, when an
    /// entry id is given, shows that entry.
    /// </summary>
    public void ShowTrayBalloon(string title, string text, string? entryId, TrayNotificationKind kind)
    {
        Dispatcher.BeginInvoke(() =>
        {
            if (_trayIcon == null) return;
            var icon = kind is TrayNotificationKind.BlacklistMatch or TrayNotificationKind.SystemDanger
                ? Forms.ToolTipIcon.Warning
                : Forms.ToolTipIcon.Info;

            _balloonEntryId = string.IsNullOrEmpty(entryId) ? null : entryId;
            // NotifyIcon refuses an empty balloon text.
            _trayIcon.ShowBalloonTip(5000, title, string.IsNullOrWhiteSpace(text) ? " " : text, icon);
        });
    }

    /// <summary>The tray icon turns to a warning sign while the service's monitoring is paused.</summary>
    public void UpdateTrayMonitoringState(bool isPaused)
    {
        Dispatcher.BeginInvoke(() =>
        {
            if (_trayIcon == null) return;
            _trayIcon.Icon = isPaused ? System.Drawing.SystemIcons.Warning : System.Drawing.SystemIcons.Shield;
        });
    }

    private void CreateTrayIcon()
    {
        var menu = new Forms.ContextMenuStrip();
        var showHide = new Forms.ToolStripMenuItem();
        showHide.Click += (_, _) => ToggleMainWindow();
        var exit = new Forms.ToolStripMenuItem();
        exit.Click += (_, _) => Shutdown();
        menu.Items.Add(showHide);
        menu.Items.Add(exit);
        // Texts are read when the menu opens, so they follow a language change.
        menu.Opening += (_, _) =>
        {
            showHide.Text = LocalizationService.Instance.TrayShowHide;
            exit.Text = LocalizationService.Instance.TrayExit;
        };

        _trayIcon = new Forms.NotifyIcon
        {
            Icon = System.Drawing.SystemIcons.Shield,
            Text = LocalizationService.Instance.AppName,
            ContextMenuStrip = menu,
            Visible = true
        };
        _trayIcon.MouseClick += (_, e) =>
        {
            if (e.Button == Forms.MouseButtons.Left) RestoreMainWindow();
        };
        _trayIcon.BalloonTipClicked += (_, _) =>
        {
            var entryId = _balloonEntryId;
            _balloonEntryId = null;
            RestoreMainWindow();
            if (entryId != null && MainWindow is MainWindow main)
            {
                main.FocusEntry(entryId);
            }
        };
        _trayIcon.BalloonTipClosed += (_, _) => _balloonEntryId = null;
    }

    private void RestoreMainWindow()
    {
        if (MainWindow is MainWindow main)
        {
            main.RestoreFromTray();
        }
    }

    private void ToggleMainWindow()
    {
        if (MainWindow is not MainWindow main) return;
        if (main.IsVisible && main.WindowState != WindowState.Minimized)
        {
            main.WindowState = WindowState.Minimized;
        }
        else
        {
            main.RestoreFromTray();
        }
    }
}
