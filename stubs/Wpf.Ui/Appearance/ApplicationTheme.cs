// Stand-in for WPF-UI's Wpf.Ui.Appearance.ApplicationTheme: the themes the UI switches between.
namespace Wpf.Ui.Appearance;

public enum ApplicationTheme
{
    Dark,
    Light
}
