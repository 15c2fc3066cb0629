// Stand-in for WPF-UI's Wpf.Ui.Controls.ControlAppearance: the button looks the UI uses.
namespace Wpf.Ui.Controls;

public enum ControlAppearance
{
    Primary = 0,
    Secondary = 1
}
