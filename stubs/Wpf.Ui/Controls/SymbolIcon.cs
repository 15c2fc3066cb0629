// Stand-in for WPF-UI's Wpf.Ui.Controls.SymbolIcon: a glyph from the Windows icon font
// (Segoe Fluent Icons, or Segoe MDL2 Assets before Windows 11) shown in a TextBlock.
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace Wpf.Ui.Controls;

public class SymbolIcon : TextBlock
{
    private static readonly FontFamily IconFont = new("Segoe Fluent Icons, Segoe MDL2 Assets");

    // Glyphs of the Windows icon font that stand closest to each symbol.
    private static readonly Dictionary<SymbolRegular, char> Glyphs = new()
    {
        [SymbolRegular.Apps24] = '\uE71D',
        [SymbolRegular.ArrowClockwise24] = '\uE72C',
        [SymbolRegular.Box24] = '\uE7B8',
        [SymbolRegular.Bug24] = '\uEBE8',
        [SymbolRegular.CalendarDate24] = '\uE787',
        [SymbolRegular.CheckmarkCircle24] = '\uE930',
        [SymbolRegular.Circle24] = '\uEA3A',
        [SymbolRegular.Delete24] = '\uE74D',
        [SymbolRegular.Desktop24] = '\uE7F4',
        [SymbolRegular.Dismiss24] = '\uE711',
        [SymbolRegular.Document24] = '\uE8A5',
        [SymbolRegular.DocumentText24] = '\uE7C3',
        [SymbolRegular.ErrorCircle24] = '\uEA39',
        [SymbolRegular.Flag24] = '\uE7C1',
        [SymbolRegular.Folder24] = '\uE8B7',
        [SymbolRegular.Globe24] = '\uE774',
        [SymbolRegular.Home24] = '\uE80F',
        [SymbolRegular.Keyboard24] = '\uE765',
        [SymbolRegular.Library24] = '\uE8F1',
        [SymbolRegular.Link24] = '\uE71B',
        [SymbolRegular.LockClosed24] = '\uE72E',
        [SymbolRegular.Music24] = '\uE8D6',
        [SymbolRegular.Person24] = '\uE77B',
        [SymbolRegular.Plug24] = '\uE83E',
        [SymbolRegular.PlugDisconnected24] = '\uE8CD',
        [SymbolRegular.PowerStandby24] = '\uE7E8',
        [SymbolRegular.Search24] = '\uE721',
        [SymbolRegular.Settings24] = '\uE713',
        [SymbolRegular.Shield24] = '\uEA18',
        [SymbolRegular.ShieldCheckmark24] = '\uEA18',
        [SymbolRegular.Warning24] = '\uE7BA'
    };

    public static readonly DependencyProperty SymbolProperty =
        DependencyProperty.Register(nameof(Symbol), typeof(SymbolRegular), typeof(SymbolIcon),
            new PropertyMetadata(SymbolRegular.Empty, (d, e) => ((SymbolIcon)d).UpdateGlyph()));

    public SymbolIcon()
    {
        FontFamily = IconFont;
        FontSize = 16;
        VerticalAlignment = VerticalAlignment.Center;
    }

    public SymbolIcon(SymbolRegular symbol) : this()
    {
        Symbol = symbol;
    }

    public SymbolRegular Symbol
    {
        get => (SymbolRegular)GetValue(SymbolProperty);
        set => SetValue(SymbolProperty, value);
    }

    private void UpdateGlyph()
    {
        Text = Glyphs.TryGetValue(Symbol, out var glyph) ? glyph.ToString() : string.Empty;
    }
}
