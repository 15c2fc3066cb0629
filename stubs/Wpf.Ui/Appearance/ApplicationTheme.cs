// Stand-in for WPF-UI's Wpf.Ui.Appearance.ApplicationTheme: the themes the UI switches between.
namespace Wpf.Ui.Appearance;

public enum ApplicationTheme
{
    Unknown = 0,
    Dark = 1,
    Light = 2
}
