// Stand-in for WPF-UI's Wpf.Ui.Controls.Button: a plain WPF Button with an Appearance (Primary paints it with
// the accent brush) and an Icon shown before the content.
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Media;

namespace Wpf.Ui.Controls;

/// <summary>
/// Only imitates WPF-UI's button: Primary sets the accent brush and white text, but every other
/// appearance, such as Danger, keeps the default WPF look, unlike WPF-UI, which styles each. Any
/// object set as Icon is shown left of the content.
/// </summary>
public class Button : System.Windows.Controls.Button
{
    public static readonly DependencyProperty AppearanceProperty =
        DependencyProperty.Register(nameof(Appearance), typeof(ControlAppearance), typeof(Button),
            new PropertyMetadata(ControlAppearance.Secondary, (d, e) => ((Button)d).ApplyAppearance()));

    public static readonly DependencyProperty IconProperty =
        DependencyProperty.Register(nameof(Icon), typeof(object), typeof(Button),
            new PropertyMetadata(null, (d, e) => ((Button)d).ApplyIcon()));

    private static readonly DataTemplate IconAndContentTemplate = CreateIconAndContentTemplate();

    public ControlAppearance Appearance
    {
        get => (ControlAppearance)GetValue(AppearanceProperty);
        set => SetValue(AppearanceProperty, value);
    }

    public object? Icon
    {
        get => GetValue(IconProperty);
        set => SetValue(IconProperty, value);
    }

    private void ApplyAppearance()
    {
        if (Appearance == ControlAppearance.Primary)
        {
            SetResourceReference(BackgroundProperty, "AccentFillColorDefaultBrush");
            Foreground = Brushes.White;
        }
        else
        {
            ClearValue(BackgroundProperty);
            ClearValue(ForegroundProperty);
        }
    }

    private void ApplyIcon()
    {
        if (Icon is null)
            ClearValue(ContentTemplateProperty);
        else
            ContentTemplate = IconAndContentTemplate;
    }

    // [Icon] [Content] side by side; the icon is taken from the owning button.
    private static DataTemplate CreateIconAndContentTemplate()
    {
        var panel = new FrameworkElementFactory(typeof(StackPanel));
        panel.SetValue(StackPanel.OrientationProperty, Orientation.Horizontal);

        var icon = new FrameworkElementFactory(typeof(ContentPresenter));
        icon.SetBinding(ContentPresenter.ContentProperty,
            new Binding(nameof(Icon)) { RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor, typeof(Button), 1) });
        icon.SetValue(FrameworkElement.MarginProperty, new Thickness(0, 0, 6, 0));
        icon.SetValue(FrameworkElement.VerticalAlignmentProperty, VerticalAlignment.Center);
        panel.AppendChild(icon);

        var content = new FrameworkElementFactory(typeof(ContentPresenter));
        content.SetBinding(ContentPresenter.ContentProperty, new Binding());
        content.SetValue(FrameworkElement.VerticalAlignmentProperty, VerticalAlignment.Center);
        panel.AppendChild(content);

        var template = new DataTemplate { VisualTree = panel };
        template.Seal();
        return template;
    }
}
