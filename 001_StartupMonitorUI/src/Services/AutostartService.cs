using System.IO;
using Microsoft.Win32;

namespace StartupMonitor.UI.Services;

/// <summary>
/// Starts the UI with Windows through the current user's Run key, minimized to the tray.
/// </summary>
public static class AutostartService
{
    private const string RunKeyPath = @"Software\Microsoft\Windows\CurrentVersion\Run";
    private const string ValueName = "StartupMonitor";

    private static string ExePath => Environment.ProcessPath ?? Path.Combine(AppContext.BaseDirectory, "StartupMonitor.UI.exe");

    private static string Command => $"\"{ExePath}\" --minimized";

    /// <summary>
    /// Removes every other Run value that starts this program, then applies the setting, so at
    /// most one autostart entry remains.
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
                    if (string.Equals(name, ValueName, StringComparison.OrdinalIgnoreCase)) continue;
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
            using var key = Registry.CurrentUser.CreateSubKey(RunKeyPath, writable: true);
            if (enabled)
            {
                if (!string.Equals(key.GetValue(ValueName) as string, Command, StringComparison.OrdinalIgnoreCase))
                {
                    key.SetValue(ValueName, Command, RegistryValueKind.String);
                    App.Log("AutostartService: автозапуск включён");
                }
            }
            else if (key.GetValue(ValueName) != null)
            {
                key.DeleteValue(ValueName, throwOnMissingValue: false);
                App.Log("AutostartService: автозапуск выключен");
            }
        }
        catch (Exception ex)
        {
            App.Log($"AutostartService: ошибка изменения автозапуска: {ex.Message}");
        }
    }
}
