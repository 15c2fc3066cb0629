/*
 * Gives a short text glyph for an entry's location, running parallel to the symbol-based converter
 * but returning a string. It returns "?" for null, for non-location values and for locations with
 * no arm. BrowserHelperObject has no arm here, so it shows "?", although the symbol converter
 * gives it an icon.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Data;
using Wpf.Ui.Controls;
using StartupMonitor.Shared.Models;

namespace StartupMonitor.UI.Converters;

public class LocationToIconStringConverter : IValueConverter
{
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
    {
        // Returns the same "?" as the switch's discard arm, so a null, a value of another type and
        // an unlisted location all look alike to the view.
        if (value is not EntryLocation location)
            return "?";
        
        return location switch
        {
            EntryLocation.RegistryCurrentUserRun => "⚙",
            EntryLocation.RegistryLocalMachineRun => "⚙",
            EntryLocation.RegistryCurrentUserRunOnce => "⚙",
            EntryLocation.RegistryLocalMachineRunOnce => "⚙",
            EntryLocation.StartupFolder => "📂",
            EntryLocation.Service => "⚙",
            EntryLocation.ScheduledTask => "📅",
            EntryLocation.WinlogonShellCurrentUser => "◇",
            EntryLocation.WinlogonShellLocalMachine => "◇",
            EntryLocation.Driver => "⚡",
            EntryLocation.WinlogonUserinitCurrentUser => "🌐",
            EntryLocation.WinlogonUserinitLocalMachine => "🌐",
            EntryLocation.AppInitDllsLocalMachine => "📋",
            EntryLocation.AppInitDllsWow64LocalMachine => "📋",
            EntryLocation.ImageFileExecutionOptions => "🔐",
            EntryLocation.BootExecute => "⚡",
            EntryLocation.KnownDll => "📜",
            EntryLocation.PrintMonitor => "📜",
            EntryLocation.LsaNotificationPackage => "🔄",
            EntryLocation.PeerDistCachingSvcChanging => "📡",
            EntryLocation.PeerDistCachingSvcPolicy => "🖨",
            EntryLocation.PlainPeerDistCachingSvcChanging => "🔒",
            EntryLocation.PlainPeerDistCachingSvcPolicy => "🌐",
            EntryLocation.TerminalServicesInitialProgram => "📄",
            EntryLocation.ActiveSetupHklm => "⌨",
            EntryLocation.ActiveSetupHkcu => "⚑",
            EntryLocation.MediaPlayerPlugin => "🎵",
            EntryLocation.Appx => "🏡",
            _ => "?"
        };
    }

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
    {
        // Returning Binding.DoNothing instead of throwing lets a two-way binding keep its source
        // value unchanged.
        return Binding.DoNothing;
    }
}
