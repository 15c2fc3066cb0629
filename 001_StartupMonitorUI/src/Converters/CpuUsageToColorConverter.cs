/*
 * Maps a CPU usage figure to one of four shared brushes for display. A value that is not a boxed
 * double, including a boxed int or null, gets MutedBrush.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Media;
using System.Windows.Data;
using Wpf.Ui.Controls;
using StartupMonitor.Shared.Models;

namespace StartupMonitor.UI.Converters;

public class CpuUsageToColorConverter : IValueConverter
{
    private static readonly SolidColorBrush RedBrush = new((Color)ColorConverter.ConvertFromString("#EF4444"));
    private static readonly SolidColorBrush OrangeBrush = new((Color)ColorConverter.ConvertFromString("#F59E0B"));
    private static readonly SolidColorBrush CyanBrush = new((Color)ColorConverter.ConvertFromString("#00D2D3"));
    private static readonly SolidColorBrush MutedBrush = new((Color)ColorConverter.ConvertFromString("#94A3B8"));

    /// <summary>
    /// Freezing makes each static brush immutable, so every binding and thread can share the single
    /// instance without change tracking.
    /// </summary>
    static CpuUsageToColorConverter()
    {
        RedBrush.Freeze();
        OrangeBrush.Freeze();
        CyanBrush.Freeze();
        MutedBrush.Freeze();
    }

    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
    {
        if (value is double cpu)
        {
            // Thresholds are tested from highest down, so each band is half-open: 50 and up gives
            // RedBrush, 15 to below 50 gives OrangeBrush, and 2 to below 15 gives CyanBrush. For
            // example, 49.9 returns OrangeBrush, while 1.99 or NaN falls through to MutedBrush.
            if (cpu >= 50) return RedBrush;
            if (cpu >= 15) return OrangeBrush;
            if (cpu >= 2) return CyanBrush;
        }
        return MutedBrush;
    }

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture) => throw new NotSupportedException();
}
