/*
 * Gives a translucent background brush for a CLI threat level. Critical, High and Notice each get
 * their own brush. Other levels and non-CliThreatLevel values, including null, get
 * Brushes.Transparent.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Data;
using System.Windows.Media;
using StartupMonitor.Shared.Models;

namespace StartupMonitor.UI.Converters;

public class ThreatLevelToBackgroundConverter : IValueConverter
{
    /// <summary>
    /// All three strings begin with the same alpha byte 26, so only the hue changes between levels,
    /// not the strength of the tint.
    /// </summary>
    private static readonly SolidColorBrush RedBg = new((Color)ColorConverter.ConvertFromString("#26EF4444"));
    private static readonly SolidColorBrush OrangeBg = new((Color)ColorConverter.ConvertFromString("#26F59E0B"));
    private static readonly SolidColorBrush BlueBg = new((Color)ColorConverter.ConvertFromString("#263B82F6"));

    static ThreatLevelToBackgroundConverter()
    {
        RedBg.Freeze();
        OrangeBg.Freeze();
        BlueBg.Freeze();
    }

    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
    {
        if (value is CliThreatLevel level)
        {
            return level switch
            {
                CliThreatLevel.Critical => RedBg,
                CliThreatLevel.High => OrangeBg,
                CliThreatLevel.Notice => BlueBg,
                _ => Brushes.Transparent
            };
        }
        return Brushes.Transparent;
    }

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture) => throw new NotSupportedException();
}
