/*
 * Mirrors the background converter for the same threat levels but returns border brushes.
 * Critical, High and Notice get distinct brushes; every other level or input type gets
 * Brushes.Transparent, so no border color shows.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Data;
using System.Windows.Media;
using StartupMonitor.Shared.Models;

namespace StartupMonitor.UI.Converters;

public class ThreatLevelToBorderConverter : IValueConverter
{
    /// <summary>
    /// The alpha byte 4D is higher than the background converter's 26, so for a given level the
    /// border is more opaque than the fill inside it.
    /// </summary>
    private static readonly SolidColorBrush RedBorder = new((Color)ColorConverter.ConvertFromString("#4DEF4444"));
    private static readonly SolidColorBrush OrangeBorder = new((Color)ColorConverter.ConvertFromString("#4DF59E0B"));
    private static readonly SolidColorBrush BlueBorder = new((Color)ColorConverter.ConvertFromString("#4D3B82F6"));

    static ThreatLevelToBorderConverter()
    {
        RedBorder.Freeze();
        OrangeBorder.Freeze();
        BlueBorder.Freeze();
    }

    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
    {
        if (value is CliThreatLevel level)
        {
            return level switch
            {
                CliThreatLevel.Critical => RedBorder,
                CliThreatLevel.High => OrangeBorder,
                CliThreatLevel.Notice => BlueBorder,
                _ => Brushes.Transparent
            };
        }
        return Brushes.Transparent;
    }

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture) => throw new NotSupportedException();
}
