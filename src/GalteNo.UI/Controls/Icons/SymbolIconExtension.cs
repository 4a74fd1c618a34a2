using System.Windows.Markup;
using Wpf.Ui.Controls;

namespace GalteNo.UI.Controls.Icons;

/// <summary>
/// <c>{icons:SymbolIcon Symbol=…, Size=…}</c>: the Wpf.Ui symbol icon, at the given size when one is set.
/// </summary>
[MarkupExtensionReturnType(typeof(SymbolIcon))]
public class SymbolIconExtension : Wpf.Ui.Markup.SymbolIconExtension
{
    public double Size { get; set; }

    public override object ProvideValue(IServiceProvider serviceProvider)
    {
        var icon = (SymbolIcon)base.ProvideValue(serviceProvider);
        if (Size > 0)
        {
            icon.FontSize = Size;
        }
        return icon;
    }
}
