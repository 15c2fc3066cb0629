/*
 * Picks a WPF-UI symbol for an autostart entry's location wherever a binding needs one icon per
 * EntryLocation. Several locations share one symbol: the four registry Run and RunOnce kinds all
 * get Apps24, and the Winlogon pairs share theirs. Any value that is not an EntryLocation,
 * including null, gets Circle24. ConvertBack answers Binding.DoNothing, so a two-way binding
 * leaves its source unchanged.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Data;
using Wpf.Ui.Controls;
using StartupMonitor.Shared.Models;

namespace StartupMonitor.UI.Converters;

public class LocationToIconConverter : IValueConverter
{
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
    {
        // The type pattern rejects null and boxed values of other types before the switch, so the
        // switch only ever sees enum values.
        if (value is not EntryLocation location)
            return SymbolRegular.Circle24;
        
        // The discard arm also catches numbers cast to EntryLocation that match no declared
        // member. They get the same Circle24 as a non-location input, so callers see one fallback
        // icon.
        return location switch
        {
            EntryLocation.RegistryCurrentUserRun => SymbolRegular.Apps24,
            EntryLocation.RegistryLocalMachineRun => SymbolRegular.Apps24,
            EntryLocation.RegistryCurrentUserRunOnce => SymbolRegular.Apps24,
            EntryLocation.RegistryLocalMachineRunOnce => SymbolRegular.Apps24,
            EntryLocation.StartupFolder => SymbolRegular.Folder24,
            EntryLocation.Service => SymbolRegular.Settings24,
            EntryLocation.Driver => SymbolRegular.ShieldCheckmark24,
            EntryLocation.ScheduledTask => SymbolRegular.CalendarDate24,
            EntryLocation.WinlogonShellCurrentUser => SymbolRegular.Desktop24,
            EntryLocation.WinlogonShellLocalMachine => SymbolRegular.Desktop24,
            EntryLocation.WinlogonUserinitCurrentUser => SymbolRegular.Person24,
            EntryLocation.WinlogonUserinitLocalMachine => SymbolRegular.Person24,
            EntryLocation.AppInitDllsLocalMachine => SymbolRegular.Plug24,
            EntryLocation.AppInitDllsWow64LocalMachine => SymbolRegular.Plug24,
            EntryLocation.ImageFileExecutionOptions => SymbolRegular.Bug24,
            EntryLocation.BootExecute => SymbolRegular.PowerStandby24,
            EntryLocation.KnownDll => SymbolRegular.Library24,
            EntryLocation.PrintMonitor => SymbolRegular.Library24,
            EntryLocation.LsaNotificationPackage => SymbolRegular.LockClosed24,
            EntryLocation.PeerDistCachingSvcChanging => SymbolRegular.Globe24,
            EntryLocation.PeerDistCachingSvcPolicy => SymbolRegular.Shield24,
            EntryLocation.PlainPeerDistCachingSvcChanging => SymbolRegular.Document24,
            EntryLocation.PlainPeerDistCachingSvcPolicy => SymbolRegular.DocumentText24,
            EntryLocation.TerminalServicesInitialProgram => SymbolRegular.Keyboard24,
            EntryLocation.ActiveSetupHklm => SymbolRegular.Home24,
            EntryLocation.ActiveSetupHkcu => SymbolRegular.Flag24,
            EntryLocation.BrowserHelperObject => SymbolRegular.Link24,
            EntryLocation.MediaPlayerPlugin => SymbolRegular.Music24,
            EntryLocation.Appx => SymbolRegular.Box24,
            _ => SymbolRegular.Circle24
        };
    }

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
    {
        return Binding.DoNothing;
    }
}
