/*
 * Three converters turn an is-autostart flag into the background, border and text brushes of a
 * status badge. Each returns its autostart brush only for a boxed true, and its normal brush for
 * false, null or any other value. Color strings with eight hex digits carry the alpha byte first,
 * so the background and border brushes are partly transparent over what lies behind them.
 */
using System;
using System.Globalization;
using System.Windows.Data;
using System.Windows.Media;

namespace StartupMonitor.UI.Converters;

public class StartupStatusBackgroundConverter : IValueConverter
{
    private static readonly SolidColorBrush AutostartBrush = new((Color)ColorConverter.ConvertFromString("#1810B981")); // Emerald translucent
    private static readonly SolidColorBrush NormalBrush = new((Color)ColorConverter.ConvertFromString("#1064748B")); // Slate translucent

    /// <summary>
    /// The static constructor runs before the first Convert call, so every badge shares the same
    /// frozen, immutable instances.
    /// </summary>
    static StartupStatusBackgroundConverter()
    {
        AutostartBrush.Freeze();
        NormalBrush.Freeze();
    }

    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
    {
        if (value is bool isAutostart && isAutostart)
        {
            return AutostartBrush;
        }
        return NormalBrush;
    }

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
    {
        throw new NotSupportedException();
    }
}
/// <summary>
/// Uses the same flag test as the background converter. Its alpha bytes are higher (35 against 18,
/// 20 against 10), so the border stands out from the fill it surrounds.
/// </summary>
public class StartupStatusBorderConverter : IValueConverter
{
    private static readonly SolidColorBrush AutostartBrush = new((Color)ColorConverter.ConvertFromString("#3510B981")); // Emerald border
    private static readonly SolidColorBrush NormalBrush = new((Color)ColorConverter.ConvertFromString("#2064748B")); // Slate border

    static StartupStatusBorderConverter()
    {
        AutostartBrush.Freeze();
        NormalBrush.Freeze();
    }

    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
    {
        if (value is bool isAutostart && isAutostart)
        {
            return AutostartBrush;
        }
        return NormalBrush;
    }

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
    {
        throw new NotSupportedException();
    }
}

/// <summary>
/// Six-digit color strings have no alpha byte, so these text brushes are fully opaque.
/// </summary>
public class StartupStatusForegroundConverter : IValueConverter
{
    private static readonly SolidColorBrush AutostartBrush = new((Color)ColorConverter.ConvertFromString("#10B981")); // Emerald
    private static readonly SolidColorBrush NormalBrush = new((Color)ColorConverter.ConvertFromString("#94A3B8")); // Slate

    static StartupStatusForegroundConverter()
    {
        AutostartBrush.Freeze();
        NormalBrush.Freeze();
    }

    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
    {
        if (value is bool isAutostart && isAutostart)
        {
            return AutostartBrush;
        }
        return NormalBrush;
    }

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
    {
        throw new NotSupportedException();
    }
}
