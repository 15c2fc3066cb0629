using System.Windows;
using System.Windows.Interop;

namespace StartupMonitor.UI.Services;

/// <summary>
/// Keeps WPF's idea of a window's visibility in step with the native window. When a window that
/// WPF holds hidden (minimized to the tray) is shown from outside WPF, e.g. by the shell or another
/// process calling ShowWindow, the restore action runs so the window is restored the usual way.
/// </summary>
public static class WindowVisibilitySynchronizer
{
    private const int WM_SHOWWINDOW = 0x0018;
    private const int WM_SYSCOMMAND = 0x0112;
    private const int SC_RESTORE = 0xF120;

    public static void Attach(Window window, Action restore)
    {
        window.SourceInitialized += (_, _) =>
        {
            var source = HwndSource.FromHwnd(new WindowInteropHelper(window).Handle);
            source?.AddHook((IntPtr hwnd, int msg, IntPtr wParam, IntPtr lParam, ref bool handled) =>
            {
                // lParam 0 means a direct ShowWindow call rather than a parent/owner change.
                bool shownFromOutside = msg == WM_SHOWWINDOW && wParam != IntPtr.Zero && lParam == IntPtr.Zero;
                bool restoreCommand = msg == WM_SYSCOMMAND && ((int)wParam.ToInt64() & 0xFFF0) == SC_RESTORE;

                // WPF sets Visibility before it shows the window itself, so a hidden Visibility
                // here means the show did not come through WPF.
                if ((shownFromOutside || restoreCommand) && window.Visibility != Visibility.Visible)
                {
                    App.Log("WindowVisibilitySynchronizer: окно показано извне WPF, восстановление");
                    window.Dispatcher.BeginInvoke(restore);
                }
                return IntPtr.Zero;
            });
        };
    }
}
