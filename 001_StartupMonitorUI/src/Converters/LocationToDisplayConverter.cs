using System;
using System.Globalization;
using System.Windows.Data;
using StartupMonitor.Shared.Models;
using StartupMonitor.UI.Services;

namespace StartupMonitor.UI.Converters;

/// <summary>
/// Localized name of an autostart location, e.g. for the "new entry" notification. A location
/// without its own text shows its enum name.
/// </summary>
public class LocationToDisplayConverter : IValueConverter
{
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
    {
        if (value is not EntryLocation location)
            return LocalizationService.Instance.LocUnknown;

        var loc = LocalizationService.Instance;
        return location switch
        {
            EntryLocation.RegistryCurrentUserRun => loc.LocRegistryRun,
            EntryLocation.RegistryLocalMachineRun => loc.LocRegistryRun,
            EntryLocation.RegistryCurrentUserRunOnce => loc.LocRegistryRunOnce,
            EntryLocation.RegistryLocalMachineRunOnce => loc.LocRegistryRunOnce,
            EntryLocation.StartupFolder => loc.LocStartupFolder,
            EntryLocation.Service => loc.LocService,
            EntryLocation.Driver => loc.LocDriver,
            EntryLocation.ScheduledTask => loc.LocTaskScheduler,
            EntryLocation.WinlogonShellCurrentUser => loc.LocWinlogon,
            EntryLocation.WinlogonShellLocalMachine => loc.LocWinlogon,
            EntryLocation.WinlogonUserinitCurrentUser => loc.LocWinlogon,
            EntryLocation.WinlogonUserinitLocalMachine => loc.LocWinlogon,
            EntryLocation.AppInitDllsLocalMachine => loc.LocAppInit,
            EntryLocation.AppInitDllsWow64LocalMachine => loc.LocAppInit,
            EntryLocation.ImageFileExecutionOptions => loc.LocIFEO,
            EntryLocation.BootExecute => loc.LocBootExecute,
            EntryLocation.PrintMonitor => loc.LocPrintMonitor,
            EntryLocation.LsaNotificationPackage => loc.LocLsa,
            EntryLocation.ActiveSetupHklm => loc.LocActiveSetup,
            EntryLocation.ActiveSetupHkcu => loc.LocActiveSetup,
            EntryLocation.BrowserHelperObject => loc.LocBHO,
            EntryLocation.Appx => loc.LocAppxStartupTask,
            _ => location.ToString()
        };
    }

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
    {
        return Binding.DoNothing;
    }
}
