using System.Windows;

namespace GalteNo.UI.Behaviors;

/// <summary>
/// Attached property that holds the icon content of a menu item.
/// </summary>
public static class MenuIcon
{
    /// <summary>
    /// Holds any object, so XAML can put a glyph, path or image here.
    /// </summary>
    public static readonly DependencyProperty ContentProperty =
        DependencyProperty.RegisterAttached(
            "Content",
            typeof(object),
            typeof(MenuIcon),
            new PropertyMetadata(null));

    public static object GetContent(DependencyObject obj) => obj.GetValue(ContentProperty);

    public static void SetContent(DependencyObject obj, object value) => obj.SetValue(ContentProperty, value);
}
