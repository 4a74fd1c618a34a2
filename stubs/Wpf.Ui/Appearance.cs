// Stand-in for the WPF-UI package's theme manager (Wpf.Ui.Appearance): it installs, for light or
// dark, the package's theme brushes that the launcher's XAML names.
using System.Windows;
using System.Windows.Media;
using Wpf.Ui.Controls;

namespace Wpf.Ui.Appearance;

public enum ApplicationTheme { Light, Dark }

public static class ApplicationThemeManager
{
    public static void Apply(ApplicationTheme applicationTheme,
        WindowBackdropType backgroundEffect = WindowBackdropType.Mica, bool updateAccent = true)
    {
        var resources = Application.Current?.Resources;
        if (resources is null)
            return;
        var dark = applicationTheme == ApplicationTheme.Dark;
        resources["ApplicationBackgroundBrush"] = Frozen(dark ? Color.FromRgb(0x20, 0x20, 0x20) : Color.FromRgb(0xFA, 0xFA, 0xFA));
        resources["ControlStrokeColorDefaultBrush"] = Frozen(dark ? Color.FromArgb(0x12, 0xFF, 0xFF, 0xFF) : Color.FromArgb(0x0F, 0x00, 0x00, 0x00));
    }

    private static SolidColorBrush Frozen(Color color)
    {
        var brush = new SolidColorBrush(color);
        brush.Freeze();
        return brush;
    }
}
