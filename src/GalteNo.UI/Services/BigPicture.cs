using System.Windows;

namespace GalteNo.UI.Services;

/// <summary>Attached properties that steer pad focus in Big Picture mode.</summary>
public static class BigPicture
{
    /// <summary>Marks the element that should get focus first.</summary>
    public static readonly DependencyProperty PreferredProperty =
        DependencyProperty.RegisterAttached(
            "Preferred", typeof(bool), typeof(BigPicture),
            new PropertyMetadata(false));

    /// <summary>Keeps an element out of pad navigation.</summary>
    public static readonly DependencyProperty SkipProperty =
        DependencyProperty.RegisterAttached(
            "Skip", typeof(bool), typeof(BigPicture),
            new PropertyMetadata(false));

    /// <summary>
    /// Get/Set pairs with these exact names let XAML set BigPicture.Skip and BigPicture.Preferred;
    /// an element never set reads false.
    /// </summary>
    public static bool GetSkip(DependencyObject element) => (bool)element.GetValue(SkipProperty);
    public static void SetSkip(DependencyObject element, bool value) => element.SetValue(SkipProperty, value);
    public static bool GetPreferred(DependencyObject element) => (bool)element.GetValue(PreferredProperty);
    public static void SetPreferred(DependencyObject element, bool value) => element.SetValue(PreferredProperty, value);
}
