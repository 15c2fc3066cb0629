// Stand-in for WPF-UI's Wpf.Ui.Markup.SymbolIconExtension: `{ui:SymbolIcon Settings24}` yields a new SymbolIcon.
using System.Windows.Markup;
using Wpf.Ui.Controls;

namespace Wpf.Ui.Markup;

[MarkupExtensionReturnType(typeof(SymbolIcon))]
public class SymbolIconExtension : MarkupExtension
{
    private readonly SymbolRegular _symbol;

    public SymbolIconExtension(SymbolRegular symbol)
    {
        _symbol = symbol;
    }

    public override object ProvideValue(IServiceProvider serviceProvider) => new SymbolIcon(_symbol);
}
