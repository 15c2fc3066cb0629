// Stand-in for WPF-UI's Wpf.Ui.Controls.ToggleSwitch: a plain WPF ToggleButton (checked = on).
using System.Windows.Controls.Primitives;

namespace Wpf.Ui.Controls;

public class ToggleSwitch : ToggleButton
{
    public ToggleSwitch()
    {
        MinWidth = 40;
        MinHeight = 20;
    }
}
