// Stand-in for WPF-UI's Wpf.Ui.Controls.ToggleSwitch: a plain WPF ToggleButton that reads "Вкл"/"Выкл".
using System.Windows;
using System.Windows.Controls.Primitives;

namespace Wpf.Ui.Controls;

public class ToggleSwitch : ToggleButton
{
    public ToggleSwitch()
    {
        MinWidth = 56;
        UpdateLabel();
        Checked += (_, _) => UpdateLabel();
        Unchecked += (_, _) => UpdateLabel();
        Indeterminate += (_, _) => UpdateLabel();
    }

    private void UpdateLabel()
    {
        Content = IsChecked == true ? "Вкл" : "Выкл";
    }
}
