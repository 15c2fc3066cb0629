using System.Windows;
using System.Windows.Media;
using Wpf.Ui.Appearance;

namespace StartupMonitor.UI.Services;

/// <summary>
/// Puts the theme brushes the windows ask for by DynamicResource into the application resources,
/// in the dark or light palette, plus the text brush the windows themselves use. Replacing a brush
/// under the same key repaints every window.
/// </summary>
public static class ThemeService
{
    private static readonly Dictionary<string, Color> DarkPalette = new()
    {
        ["ApplicationBackgroundBrush"] = Color.FromRgb(0x20, 0x20, 0x20),
        ["AccentFillColorDefaultBrush"] = Color.FromRgb(0x60, 0xCD, 0xFF),
        ["CardBackgroundFillColorDefaultBrush"] = Color.FromArgb(0x0D, 0xFF, 0xFF, 0xFF),
        ["CardStrokeColorDefaultBrush"] = Color.FromArgb(0x19, 0x00, 0x00, 0x00),
        ["ControlFillColorSecondaryBrush"] = Color.FromArgb(0x15, 0xFF, 0xFF, 0xFF),
        ["TextFillColorPrimaryBrush"] = Color.FromRgb(0xFF, 0xFF, 0xFF),
        ["TextFillColorSecondaryBrush"] = Color.FromArgb(0xC5, 0xFF, 0xFF, 0xFF),
        ["TextFillColorTertiaryBrush"] = Color.FromArgb(0x87, 0xFF, 0xFF, 0xFF),
    };

    private static readonly Dictionary<string, Color> LightPalette = new()
    {
        ["ApplicationBackgroundBrush"] = Color.FromRgb(0xF3, 0xF3, 0xF3),
        ["AccentFillColorDefaultBrush"] = Color.FromRgb(0x00, 0x5F, 0xB8),
        ["CardBackgroundFillColorDefaultBrush"] = Color.FromArgb(0xB3, 0xFF, 0xFF, 0xFF),
        ["CardStrokeColorDefaultBrush"] = Color.FromArgb(0x0F, 0x00, 0x00, 0x00),
        ["ControlFillColorSecondaryBrush"] = Color.FromArgb(0x80, 0xF9, 0xF9, 0xF9),
        ["TextFillColorPrimaryBrush"] = Color.FromArgb(0xE4, 0x00, 0x00, 0x00),
        ["TextFillColorSecondaryBrush"] = Color.FromArgb(0x9E, 0x00, 0x00, 0x00),
        ["TextFillColorTertiaryBrush"] = Color.FromArgb(0x72, 0x00, 0x00, 0x00),
    };

    public static ApplicationTheme CurrentTheme { get; private set; } = ApplicationTheme.Dark;

    /// <summary>
    /// Applies the palette of <paramref name="theme"/>. With <paramref name="force"/> false the
    /// call does nothing when that theme is already applied (the system-theme poll calls it every
    /// two seconds).
    /// </summary>
    public static void ApplyTheme(ApplicationTheme theme, bool force = true)
    {
        if (!force && theme == CurrentTheme) return;

        var resources = Application.Current.Resources;
        var palette = theme == ApplicationTheme.Light ? LightPalette : DarkPalette;
        foreach (var (key, color) in palette)
        {
            var brush = new SolidColorBrush(color);
            brush.Freeze();
            resources[key] = brush;
        }

        CurrentTheme = theme;
    }
}
