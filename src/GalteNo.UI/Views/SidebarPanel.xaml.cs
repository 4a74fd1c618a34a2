using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace GalteNo.UI.Views;

/// <summary>
/// The sidebar's content: profile, navigation items and the update badge. It serves both as the
/// narrow rail (icons only) and as the expanded panel (icons and labels) that SidebarView shows.
/// </summary>
public partial class SidebarPanel : UserControl
{
    /// <summary>Width of the panel when it shows labels.</summary>
    private const double ExpandedWidth = 240;

    /// <summary>Width of the icon column, which is the whole panel while it is not expanded.</summary>
    public static readonly DependencyProperty RootWidthProperty = DependencyProperty.Register(
        nameof(RootWidth), typeof(double), typeof(SidebarPanel),
        new PropertyMetadata(68.0, (d, _) => ((SidebarPanel)d).ApplyWidth()));

    public static readonly DependencyProperty IsExpandedProperty = DependencyProperty.Register(
        nameof(IsExpanded), typeof(bool), typeof(SidebarPanel),
        new PropertyMetadata(true, (d, _) => ((SidebarPanel)d).ApplyWidth()));

    /// <summary>Opacity mask laid over the item labels, so they fade out toward the panel's edge.</summary>
    public static readonly DependencyProperty FadeMaskProperty = DependencyProperty.Register(
        nameof(FadeMask), typeof(Brush), typeof(SidebarPanel));

    /// <summary>Opacity of the labels; animated down while the flyout closes.</summary>
    public static readonly DependencyProperty ContentFadeProperty = DependencyProperty.Register(
        nameof(ContentFade), typeof(double), typeof(SidebarPanel), new PropertyMetadata(1.0));

    public SidebarPanel()
    {
        InitializeComponent();
        ApplyWidth();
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

    /// <summary>Whether the profile menu, a popup of its own, is open.</summary>
    public bool IsMenuOpen => ProfileMenu.IsOpen;

    /// <summary>Moves keyboard focus to the first navigation item.</summary>
    public void FocusFirstItem() => FirstItem.Focus();

    private void ApplyWidth() => Width = IsExpanded ? ExpandedWidth : RootWidth;
}
