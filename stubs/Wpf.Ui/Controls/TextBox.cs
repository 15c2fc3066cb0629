// Stand-in for WPF-UI's Wpf.Ui.Controls.TextBox: a plain WPF TextBox that shows PlaceholderText while empty
// and draws its Icon (a SymbolIcon) at the right edge.
using System.Globalization;
using System.Windows;
using System.Windows.Documents;
using System.Windows.Media;

namespace Wpf.Ui.Controls;

public class TextBox : System.Windows.Controls.TextBox
{
    public static readonly DependencyProperty PlaceholderTextProperty =
        DependencyProperty.Register(nameof(PlaceholderText), typeof(string), typeof(TextBox),
            new PropertyMetadata(string.Empty, (d, e) => ((TextBox)d)._decoration?.InvalidateVisual()));

    public static readonly DependencyProperty IconProperty =
        DependencyProperty.Register(nameof(Icon), typeof(object), typeof(TextBox),
            new PropertyMetadata(null, (d, e) => ((TextBox)d)._decoration?.InvalidateVisual()));

    private DecorationAdorner? _decoration;
    private AdornerLayer? _layer;

    public TextBox()
    {
        Loaded += (_, _) => AttachDecoration();
        Unloaded += (_, _) => DetachDecoration();
        TextChanged += (_, _) => _decoration?.InvalidateVisual();
    }

    public string PlaceholderText
    {
        get => (string)GetValue(PlaceholderTextProperty);
        set => SetValue(PlaceholderTextProperty, value);
    }

    public object? Icon
    {
        get => GetValue(IconProperty);
        set => SetValue(IconProperty, value);
    }

    private void AttachDecoration()
    {
        if (_decoration != null) return;
        var layer = AdornerLayer.GetAdornerLayer(this);
        if (layer == null) return;
        _decoration = new DecorationAdorner(this);
        _layer = layer;
        layer.Add(_decoration);
    }

    // The adorner lives in the window's adorner layer; it is removed while the box is out of the
    // tree (e.g. on another tab) and added again when the box comes back.
    private void DetachDecoration()
    {
        if (_decoration == null) return;
        _layer?.Remove(_decoration);
        _decoration = null;
        _layer = null;
    }

    private sealed class DecorationAdorner : Adorner
    {
        private readonly TextBox _box;

        public DecorationAdorner(TextBox box) : base(box)
        {
            _box = box;
            IsHitTestVisible = false;
        }

        protected override void OnRender(DrawingContext dc)
        {
            var pixelsPerDip = VisualTreeHelper.GetDpi(this).PixelsPerDip;
            var left = _box.BorderThickness.Left + _box.Padding.Left + 3;
            var top = _box.BorderThickness.Top + _box.Padding.Top + 1;

            if (string.IsNullOrEmpty(_box.Text) && !string.IsNullOrEmpty(_box.PlaceholderText))
            {
                var placeholder = new FormattedText(_box.PlaceholderText, CultureInfo.CurrentUICulture,
                    _box.FlowDirection,
                    new Typeface(_box.FontFamily, _box.FontStyle, _box.FontWeight, _box.FontStretch),
                    _box.FontSize, _box.Foreground, pixelsPerDip)
                {
                    MaxTextWidth = Math.Max(1, _box.ActualWidth - left - 24),
                    MaxLineCount = 1,
                    Trimming = TextTrimming.CharacterEllipsis
                };
                dc.PushOpacity(0.5);
                dc.DrawText(placeholder, new Point(left, top));
                dc.Pop();
            }

            if (_box.Icon is SymbolIcon icon && !string.IsNullOrEmpty(icon.Text))
            {
                var glyph = new FormattedText(icon.Text, CultureInfo.CurrentUICulture, FlowDirection.LeftToRight,
                    new Typeface(icon.FontFamily, FontStyles.Normal, FontWeights.Normal, FontStretches.Normal),
                    icon.FontSize, _box.Foreground, pixelsPerDip);
                var x = _box.ActualWidth - _box.BorderThickness.Right - glyph.Width - 6;
                var y = (_box.ActualHeight - glyph.Height) / 2;
                dc.PushOpacity(0.6);
                dc.DrawText(glyph, new Point(x, y));
                dc.Pop();
            }
        }
    }
}
