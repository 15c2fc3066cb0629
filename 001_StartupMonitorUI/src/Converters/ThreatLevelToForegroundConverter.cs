/*
 * Picks a text brush for a CLI threat level, matching the background and border converters level
 * for level. Unlike them, it never returns Transparent: other levels and non-level inputs,
 * including null, get MutedFg, so the text stays visible.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Data;
using System.Windows.Media;
using StartupMonitor.Shared.Models;

namespace StartupMonitor.UI.Converters;

public class ThreatLevelToForegroundConverter : IValueConverter
{
    private static readonly SolidColorBrush RedFg = new((Color)ColorConverter.ConvertFromString("#F87171"));
    private static readonly SolidColorBrush OrangeFg = new((Color)ColorConverter.ConvertFromString("#FBBF24"));
    private static readonly SolidColorBrush BlueFg = new((Color)ColorConverter.ConvertFromString("#60A5FA"));
    /// <summary>
    /// The switch's discard arm and the outer non-level case both use this brush, so the two paths
    /// render the same.
    /// </summary>
    private static readonly SolidColorBrush MutedFg = new((Color)ColorConverter.ConvertFromString("#94A3B8"));

    /// <summary>
    /// Freezing in the static constructor lets every bound element share the four brushes as
    /// immutable instances.
    /// </summary>
    static ThreatLevelToForegroundConverter()
    {
        RedFg.Freeze();
        OrangeFg.Freeze();
        BlueFg.Freeze();
        MutedFg.Freeze();
    }

    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
    {
        if (value is CliThreatLevel level)
        {
            return level switch
            {
                CliThreatLevel.Critical => RedFg,
                CliThreatLevel.High => OrangeFg,
                CliThreatLevel.Notice => BlueFg,
                _ => MutedFg
            };
        }
        return MutedFg;
    }

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture) => throw new NotSupportedException();
}
