/*
 * Holds only the icon's XAML markup, loaded through InitializeComponent.
 */
using System.Windows;
using System.Windows.Controls;

namespace GalteNo.UI.Views.Controls;

public partial class PersianTranslateIcon : UserControl
{
    public PersianTranslateIcon()
    {
        InitializeComponent();
    }
}
