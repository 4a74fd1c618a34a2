/*
 * Holds one-way converters. The two brush converters map a value to a theme resource key and
 * resolve it through the application resources on each conversion, falling back to a transparent
 * brush. The other two map a string to visibility and a width to a grid column count.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Data;
using System.Windows.Media;
using GalteNo.AppServices;

namespace GalteNo.UI.Converters;

/// <summary>
/// ConnectivityState → brush: connected =&gt; green, offline =&gt; red, otherwise muted.
/// Indicator dots use this so connectivity reads at a glance.
/// </summary>
public sealed class ConnectivityToBrushConverter : IValueConverter, IThemeSensitiveConverter
{
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
    {
        // A value that is not a ConnectivityState, such as null, gets the same muted brush as an
        // unknown state.
        string key = value is ConnectivityState state
            ? state switch
            {
                ConnectivityState.Online => "SuccessGreenBrush",
                ConnectivityState.Offline => "ErrorRedBrush",
                _ => "TextTertiaryBrush",
            }
            : "TextTertiaryBrush";
        // TryFindResource returns null when the key is absent, and Application.Current can be
        // null; both cases end in a transparent brush rather than an exception.
        return Application.Current?.TryFindResource(key) as Brush ?? Brushes.Transparent;
    }

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        => throw new NotSupportedException();
}

/// <summary>Download status → semantic state brush.</summary>
public sealed class StatusToBrushConverter : IValueConverter, IThemeSensitiveConverter
{
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
    {
        // Matching is on exact, case-sensitive strings; null or any unlisted status falls back to
        // the secondary text brush.
        string key = value switch
        {
            "Active" => "AccentBlueLightBrush",
            "Complete" => "SuccessGreenBrush",
            "Error" => "ErrorRedBrush",
            "Paused" or "Interrupted" => "WarningYellowBrush",
            "Removed" => "TextTertiaryBrush",
            _ => "TextSecondaryBrush",
        };
        return Application.Current?.TryFindResource(key) as Brush ?? Brushes.Transparent;
    }

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        => throw new NotSupportedException();
}

/// <summary>Non-empty string → visible (e.g. show error text area).</summary>
public sealed class StringToVisibilityConverter : IValueConverter
{
    public static readonly StringToVisibilityConverter Instance = new();

    /// <summary>
    /// Whitespace-only text counts as empty, and so does any value that is not a string.
    /// </summary>
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        => string.IsNullOrWhiteSpace(value as string) ? Visibility.Collapsed : Visibility.Visible;

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        => throw new NotSupportedException();
}

/// <summary>
/// Content-region width → responsive column count for catalogue card grids
/// (6 / 3 / 2 / 1). ConverterParameter can override the minimum card width
/// (default 170).
/// </summary>
public sealed class WidthToColumnsConverter : IValueConverter
{
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
    {
        // A non-double value is treated as zero width, which yields one column.
        double width = value is double d ? d : 0;
        double minCardWidth = parameter is string p
            && double.TryParse(p, NumberStyles.Float, CultureInfo.InvariantCulture, out double custom)
            ? custom
            : 170;
        // For example, at the default 170: 1000 px gives floor(5.88) = 5, which maps to 3 columns;
        // 1100 px gives 6; 400 px gives 2. Raw counts of 4 and 5 both collapse to 3.
        int raw = (int)Math.Floor(width / minCardWidth);
        return raw >= 6 ? 6 : raw >= 3 ? 3 : raw >= 2 ? 2 : 1;
    }

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        => throw new NotSupportedException();
}
