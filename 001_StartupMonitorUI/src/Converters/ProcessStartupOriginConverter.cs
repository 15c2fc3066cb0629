/*
 * Builds a localized description of how a process was started. It tries three sources in order:
 * the autostart location recorded on the ProcessInfo, then the parent process name, then a
 * background-process fallback. All text is looked up by key through LocalizationService.Instance,
 * so the wording depends on the current resource set.
 */
using System;
using System.Globalization;
using System.Windows.Data;
using StartupMonitor.Shared.Models;
using StartupMonitor.UI.Services;

namespace StartupMonitor.UI.Converters;

public class ProcessStartupOriginConverter : IValueConverter
{
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
    {
        if (value is not ProcessInfo info) return string.Empty;

        var loc = LocalizationService.Instance;
        // 1. If started by autostart entry
        if (info.StartupLocation.HasValue)
        {
            return info.StartupLocation.Value switch
            {
                EntryLocation.RegistryCurrentUserRun => loc["OriginRegistryRun"],
                EntryLocation.RegistryCurrentUserRunOnce => loc["OriginRegistryRunOnce"],
                EntryLocation.RegistryLocalMachineRun => loc["OriginRegistryRunServices"],
                EntryLocation.RegistryLocalMachineRunOnce => loc["OriginRegistryPolicies"],
                EntryLocation.StartupFolder => loc["OriginStartupFolder"],
                EntryLocation.Service => loc["OriginService"],
                EntryLocation.Driver => loc["OriginDriver"],
                EntryLocation.ScheduledTask => loc["OriginTaskScheduler"],
                EntryLocation.ImageFileExecutionOptions => loc["OriginWinlogon"],
                EntryLocation.ActiveSetupHkcu => loc["OriginActiveSetup"],
                EntryLocation.Appx => loc["OriginAppx"],
                _ => loc["OriginAutostart"]
            };
        }

        // 2. If started by another application
        if (!string.IsNullOrEmpty(info.ParentProcessName))
        {
            // The comparison ignores case, so "Explorer.EXE" and "explorer.exe" both count as a
            // manual launch.
            if (info.ParentProcessName.Equals("explorer.exe", StringComparison.OrdinalIgnoreCase))
            {
                return loc["OriginManualExplorer"];
            }
            // The parent's name is passed as argument 0 to the localized template, so it appears
            // only if the template carries a {0} placeholder.
            return string.Format(loc["OriginParentPrefix"], info.ParentProcessName);
        }

        // 3. Background
        return loc["OriginBackgroundProcess"];
    }

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
    {
        throw new NotSupportedException();
    }
}
