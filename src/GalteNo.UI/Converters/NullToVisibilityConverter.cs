/*
 * Maps null to Collapsed and any other value to Visible, for one-way bindings only. Instance is
 * one shared stateless copy for XAML to reference.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Data;

namespace GalteNo.UI.Converters;

/// <summary>Collapses the element when the bound object is null.</summary>
public sealed class NullToVisibilityConverter : IValueConverter
{
    public static readonly NullToVisibilityConverter Instance = new();

    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        => value == null ? Visibility.Collapsed : Visibility.Visible;

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        => throw new NotSupportedException();
}
