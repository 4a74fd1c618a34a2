using System.Windows.Controls;

namespace GalteNo.UI.Controls.Widgets;

public partial class SupportCasesView : UserControl
{
    public SupportCasesView()
    {
        // Builds the XAML content; named elements exist only after this call.
        InitializeComponent();
    }
}
