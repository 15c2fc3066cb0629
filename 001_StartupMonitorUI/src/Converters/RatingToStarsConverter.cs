using System;
using System.Globalization;
using System.Windows;
using System.Windows.Data;
using System.Windows.Media;
using StartupMonitor.UI.Services;

namespace StartupMonitor.UI.Converters;

/// <summary>
/// Converts a threat score (1-10) into a 5-star display string.
/// Score 1 = 5 stars, 2-3 = 4 stars, 4-5 = 3 stars, 6-7 = 2 stars, 8-10 = 1 star.
/// </summary>
public class RatingToStarsConverter : IValueConverter
{
    /// <summary>
    /// Only scores 1 to 10 are drawn. Zero, 11, non-int or null show five empty stars, and the
    /// result is always five characters. For example, score 4 gives 3 filled, "★★★☆☆".
    /// </summary>
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
    {
        if (value is int score && score > 0 && score <= 10)
        {
            int filled = ScoreToStars(score);
            return new string('★', filled) + new string('☆', 5 - filled);
        }
        return "☆☆☆☆☆";
    }

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        => throw new NotSupportedException();

    /// <summary>
    /// Arm order matters: each &lt;= arm sees only scores not caught above, so 1 alone gives 5 and
    /// 2 to 3 give 4. Zero or negative would also match the &lt;= 3 arm and anything above 10 gives
    /// 1, so callers filter the range first.
    /// </summary>
    public static int ScoreToStars(int score) => score switch
    {
        1 => 5,
        <= 3 => 4,
        <= 5 => 3,
        <= 7 => 2,
        _ => 1
    };
}

/// <summary>
/// Converts a threat score (1-10) to a theme-aware color brush.
/// Score 1 = Green (safe), 2-3 = Lime, 4-5 = Amber, 6-7 = Orange, 8-10 = Red (dangerous).
/// Dual-brush pattern: each color has a Dark (neon) and Light (saturated) variant.
/// </summary>
public class RatingToColorConverter : IValueConverter
{
    /// <summary>
    /// Used for missing, non-int or non-positive scores.
    /// </summary>
    private static readonly SolidColorBrush DefaultBrush = CreateFrozen(148, 163, 184); // #94A3B8

    // Stars 5 (score 1): Safe — Dark: Neon Emerald | Light: Emerald 600
    private static readonly SolidColorBrush Stars5Light = CreateFrozen(5, 150, 105);    // #059669
    private static readonly SolidColorBrush Stars5Dark = CreateFrozen(0, 204, 106);     // #00CC6A

    // Stars 4 (score 2-3): Low risk — Dark: Lime | Light: Green 600
    private static readonly SolidColorBrush Stars4Light = CreateFrozen(22, 163, 74);    // #16A34A
    private static readonly SolidColorBrush Stars4Dark = CreateFrozen(139, 195, 74);    // #8BC34A

    // Stars 3 (score 4-5): Moderate — Dark: Orange | Light: Amber 600
    private static readonly SolidColorBrush Stars3Light = CreateFrozen(217, 119, 6);    // #D97706
    private static readonly SolidColorBrush Stars3Dark = CreateFrozen(255, 140, 0);     // #FF8C00

    // Stars 2 (score 6-7): High risk — Dark: Neon Orange | Light: Orange 600
    private static readonly SolidColorBrush Stars2Light = CreateFrozen(234, 88, 12);    // #EA580C
    private static readonly SolidColorBrush Stars2Dark = CreateFrozen(240, 80, 32);     // #F05020

    // Stars 1 (score 8-10): Critical — Dark: Neon Red | Light: Red 600
    private static readonly SolidColorBrush Stars1Light = CreateFrozen(220, 38, 38);    // #DC2626
    private static readonly SolidColorBrush Stars1Dark = CreateFrozen(232, 17, 35);     // #E81123

    /// <summary>
    /// Frozen so each static brush can serve every row and thread.
    /// </summary>
    private static SolidColorBrush CreateFrozen(byte r, byte g, byte b)
    {
        var brush = new SolidColorBrush(Color.FromRgb(r, g, b));
        brush.Freeze();
        return brush;
    }

    /// <summary>
    /// Only non-positive scores are rejected here, so scores above 10 take the 1-star colours.
    /// </summary>
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
    {
        if (value is not int score || score <= 0) return DefaultBrush;
        // The theme is read on each call. A binding shows the new theme's colour only once it
        // re-evaluates, because the theme is not part of the binding.
        bool isLight = ThemeService.CurrentTheme == Wpf.Ui.Appearance.ApplicationTheme.Light;
        int stars = RatingToStarsConverter.ScoreToStars(score);
        return stars switch
        {
            5 => isLight ? Stars5Light : Stars5Dark,
            4 => isLight ? Stars4Light : Stars4Dark,
            3 => isLight ? Stars3Light : Stars3Dark,
            2 => isLight ? Stars2Light : Stars2Dark,
            _ => isLight ? Stars1Light : Stars1Dark
        };
    }

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        => throw new NotSupportedException();
}

/// <summary>
/// Returns a tooltip string for the rating column based on the score.
/// </summary>
public class RatingToTooltipConverter : IValueConverter
{
    /// <summary>
    /// Zero, negative, null or non-int values show "No rating". Any positive int is printed as
    /// given, for example 7 gives "Score: 7/10".
    /// </summary>
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
    {
        if (value is not int score || score <= 0)
            return "No rating";

        return $"Score: {score}/10";
    }

    /// <summary>
    /// DoNothing instead of throwing, so a two-way binding leaves the score unchanged.
    /// </summary>
    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        => Binding.DoNothing;
}

/// <summary>
/// Converts DigitalSignatureStatus to appropriate SymbolRegular icon.
/// Valid → CheckmarkCircle, Invalid/Revoked/HashMismatch → ErrorCircle, Expired/UntrustedRoot → Warning, anything else → Dismiss.
/// </summary>
public class SignatureStatusToSymbolConverter : IValueConverter
{
    /// <summary>
    /// Null or a non-status value gets the same Dismiss icon as unlisted statuses.
    /// </summary>
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
    {
        if (value is not StartupMonitor.Shared.Models.DigitalSignatureStatus status)
            return Wpf.Ui.Controls.SymbolRegular.Dismiss24;

        return status switch
        {
            StartupMonitor.Shared.Models.DigitalSignatureStatus.Valid => Wpf.Ui.Controls.SymbolRegular.CheckmarkCircle24,
            StartupMonitor.Shared.Models.DigitalSignatureStatus.Invalid or StartupMonitor.Shared.Models.DigitalSignatureStatus.Revoked or StartupMonitor.Shared.Models.DigitalSignatureStatus.HashMismatch => Wpf.Ui.Controls.SymbolRegular.ErrorCircle24,
            StartupMonitor.Shared.Models.DigitalSignatureStatus.Expired or StartupMonitor.Shared.Models.DigitalSignatureStatus.UntrustedRoot => Wpf.Ui.Controls.SymbolRegular.Warning24,
            _ => Wpf.Ui.Controls.SymbolRegular.Dismiss24
        };
    }

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        => throw new NotSupportedException();
}
