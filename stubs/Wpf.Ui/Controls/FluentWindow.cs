// Stand-in for WPF-UI's Wpf.Ui.Controls.FluentWindow: a plain WPF Window that keeps the system caption.
// ExtendsContentIntoTitleBar and WindowBackdropType are kept as properties; the system frame is drawn as usual.
using System.Windows;

namespace Wpf.Ui.Controls;

public class FluentWindow : Window
{
    public FluentWindow()
    {
        // Window background and text follow the application's theme brushes, as the library's windows do.
        SetResourceReference(BackgroundProperty, "ApplicationBackgroundBrush");
        SetResourceReference(ForegroundProperty, "TextFillColorPrimaryBrush");
    }

    public bool ExtendsContentIntoTitleBar { get; set; }

    public WindowBackdropType WindowBackdropType { get; set; }
}
