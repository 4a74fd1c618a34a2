/*
 * User control whose constructor only loads its XAML-defined content.
 */
using System.Windows.Controls;

namespace GalteNo.UI.Views.Controls;

public partial class GameActivityCard : UserControl
{
    public GameActivityCard()
    {
        InitializeComponent();
    }
}
