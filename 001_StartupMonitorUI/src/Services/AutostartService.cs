using System.Diagnostics;
using System.IO;
using Microsoft.Win32;

namespace StartupMonitor.UI.Services;

/// <summary>
/// Starts the UI with Windows, minimized to the tray, through a logon task with the highest run
/// level: the UI requires elevation, and Windows does not start such a program from a Run key.
/// </summary>
public static class AutostartService
{
    private const string RunKeyPath = @"Software\Microsoft\Windows\CurrentVersion\Run";
    private const string TaskName = "StartupMonitor";

    private static string ExePath => Environment.ProcessPath ?? Path.Combine(AppContext.BaseDirectory, "StartupMonitor.UI.exe");

    private static string Command => $"\"{ExePath}\" --minimized";

    /// <summary>
    /// Removes every Run value that starts this program, then applies the setting, so at most one
    /// autostart entry, the logon task, remains.
    /// </summary>
    public static void EnsureSingleAutostartEntry(bool enabled)
    {
        try
        {
            using var key = Registry.CurrentUser.OpenSubKey(RunKeyPath, writable: true);
            if (key != null)
            {
                var exeName = Path.GetFileName(ExePath);
                foreach (var name in key.GetValueNames())
                {
                    if (key.GetValue(name) is not string command) continue;

                    var target = AppIconService.FastCleanPath(command);
                    if (string.Equals(Path.GetFileName(target), exeName, StringComparison.OrdinalIgnoreCase))
                    {
                        key.DeleteValue(name, throwOnMissingValue: false);
                        App.Log($"AutostartService: удалена лишняя запись автозапуска «{name}»");
                    }
                }
            }
        }
        catch (Exception ex)
        {
            App.Log($"AutostartService: ошибка проверки записей автозапуска: {ex.Message}");
        }

        SetEnabled(enabled);
    }

    public static void SetEnabled(bool enabled)
    {
        try
        {
            var startInfo = new ProcessStartInfo("schtasks.exe") { UseShellExecute = false, CreateNoWindow = true };
            string[] arguments = enabled
                ? ["/Create", "/F", "/TN", TaskName, "/TR", Command, "/SC", "ONLOGON", "/RL", "HIGHEST"]
                : ["/Delete", "/F", "/TN", TaskName];
            foreach (var argument in arguments) startInfo.ArgumentList.Add(argument);

            using var process = Process.Start(startInfo)!;
            process.WaitForExit();
            App.Log(process.ExitCode != 0
                ? $"AutostartService: schtasks завершился с кодом {process.ExitCode}"
                : enabled ? "AutostartService: автозапуск включён" : "AutostartService: автозапуск выключен");
        }
        catch (Exception ex)
        {
            App.Log($"AutostartService: ошибка изменения автозапуска: {ex.Message}");
        }
    }
}
