using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using GalteNo.UI.ViewModels;

namespace GalteNo.UI.Views;

/// <summary>
/// The sidebar's list of places, drawn twice by <see cref="SidebarView"/>: as the narrow rail and
/// as the wide flyout. Labels show only when expanded and fade with <see cref="ContentFade"/>.
/// </summary>
public partial class SidebarPanel : UserControl
{
    public static readonly DependencyProperty RootWidthProperty = DependencyProperty.Register(
        nameof(RootWidth), typeof(double), typeof(SidebarPanel), new PropertyMetadata(240d));

    public static readonly DependencyProperty IsExpandedProperty = DependencyProperty.Register(
        nameof(IsExpanded), typeof(bool), typeof(SidebarPanel), new PropertyMetadata(true));

    public static readonly DependencyProperty FadeMaskProperty = DependencyProperty.Register(
        nameof(FadeMask), typeof(Brush), typeof(SidebarPanel), new PropertyMetadata(null));

    public static readonly DependencyProperty ContentFadeProperty = DependencyProperty.Register(
        nameof(ContentFade), typeof(double), typeof(SidebarPanel), new PropertyMetadata(1d));

    public SidebarPanel()
    {
        InitializeComponent();
    }

    public double RootWidth
    {
        get => (double)GetValue(RootWidthProperty);
        set => SetValue(RootWidthProperty, value);
    }

    public bool IsExpanded
    {
        get => (bool)GetValue(IsExpandedProperty);
        set => SetValue(IsExpandedProperty, value);
    }

    public Brush? FadeMask
    {
        get => (Brush?)GetValue(FadeMaskProperty);
        set => SetValue(FadeMaskProperty, value);
    }

    public double ContentFade
    {
        get => (double)GetValue(ContentFadeProperty);
        set => SetValue(ContentFadeProperty, value);
    }

    /// <summary>True while the profile menu, a popup of its own, is open.</summary>
    public bool IsMenuOpen => (DataContext as MainViewModel)?.Profile.IsMenuOpen == true;

    public void FocusFirstItem() => FirstItem.Focus();
}
