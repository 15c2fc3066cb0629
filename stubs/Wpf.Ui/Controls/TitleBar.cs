// Stand-in for WPF-UI's Wpf.Ui.Controls.TitleBar: a header strip showing the title inside the window.
// The system caption stays, so ShowMinimize/ShowMaximize are applied to the owning window's ResizeMode.
using System.Windows;
using System.Windows.Controls;

namespace Wpf.Ui.Controls;

public class TitleBar : ContentControl
{
    public static readonly DependencyProperty TitleProperty =
        DependencyProperty.Register(nameof(Title), typeof(string), typeof(TitleBar),
            new PropertyMetadata(null, (d, e) => ((TitleBar)d).Content = e.NewValue));

    public TitleBar()
    {
        Padding = new Thickness(12, 8, 12, 8);
        FontWeight = FontWeights.SemiBold;
        Loaded += OnLoaded;
    }

    public string? Title
    {
        get => (string?)GetValue(TitleProperty);
        set => SetValue(TitleProperty, value);
    }

    public bool ShowMinimize { get; set; } = true;

    public bool ShowMaximize { get; set; } = true;

    private void OnLoaded(object sender, RoutedEventArgs e)
    {
        if (Window.GetWindow(this) is not { } window || window.ResizeMode == ResizeMode.NoResize)
            return;

        if (!ShowMinimize && !ShowMaximize)
            window.ResizeMode = ResizeMode.NoResize;
        else if (!ShowMaximize)
            window.ResizeMode = ResizeMode.CanMinimize;
    }
}
