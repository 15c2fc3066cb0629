// Stand-in for WPF-UI's Wpf.Ui.Controls.WindowBackdropType: the backdrops the UI asks for.
namespace Wpf.Ui.Controls;

public enum WindowBackdropType
{
    Mica
}
