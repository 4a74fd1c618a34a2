/*
 * Holds one-way converters that turn bound numbers, durations and timestamps into Persian text
 * through PersianFormat; every ConvertBack throws. The number converter picks its format from the
 * value's runtime type and the ConverterParameter string. The two date converters first shift UTC
 * values to local time.
 */
using System;
using System.Globalization;
using System.Windows.Data;
using GalteNo.Common.Formatting;

namespace GalteNo.UI.Converters;

/// <summary>
/// Renders a number (or numeric string) with Persian digits. ConverterParameter:
/// "percent" → formatted as a percentage; "percent100" → a value
/// with its own "٪" sign; otherwise one decimal.
/// </summary>
public sealed class PersianNumberConverter : IValueConverter
{
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
    {
        string mode = parameter as string;
        // Arms are tried in order. An int with "percent100" reaches its own arm because the
        // earlier int arm requires no parameter. An int or long with any other non-null parameter
        // falls to the last arm, giving invariant text with Persian digits. A double with an
        // unknown parameter gets one decimal.
        return value switch
        {
            int i when mode is null => PersianFormat.Number(i),
            long l when mode is null => PersianFormat.Number(l),
            double d when mode == "percent" => PersianFormat.Percent(d),
            double d when mode == "percent100" => PersianFormat.Number(d, 0) + "٪",
            double d => PersianFormat.Number(d, 1),
            float f => PersianFormat.Number(f, 1),
            decimal m => PersianFormat.Number((double)m, 1),
            int i when mode == "percent100" => PersianFormat.Number(i) + "٪",
            string s => PersianFormat.Digits(s),
            null => string.Empty,
            _ => PersianFormat.Digits(System.Convert.ToString(value, CultureInfo.InvariantCulture)),
        };
    }

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        => throw new NotSupportedException();
}

/// <summary>TimeSpan or a number of seconds → Persian duration text.</summary>
public sealed class PersianDurationConverter : IValueConverter
{
    /// <summary>
    /// Anything that is not a TimeSpan or a whole or fractional number of seconds, including null,
    /// yields an empty string.
    /// </summary>
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        => value switch
        {
            TimeSpan span => PersianFormat.Duration(span),
            int i => PersianFormat.DurationSeconds(i),
            long l => PersianFormat.DurationSeconds(l),
            double d => PersianFormat.DurationSeconds(d),
            _ => string.Empty,
        };

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        => throw new NotSupportedException();
}

/// <summary>UTC DateTime → Persian relative phrase.</summary>
public sealed class RelativeTimeConverter : IValueConverter
{
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
    {
        if (value is not DateTime timestamp)
        {
            return string.Empty;
        }

        // Local and Unspecified kinds are used as they are; only UTC values are shifted.
        DateTime local = timestamp.Kind == DateTimeKind.Utc
            ? timestamp.ToLocalTime()
            : timestamp;
        // Both moments are in local time, so the relative phrase compares like with like.
        return PersianFormat.Relative(local, DateTime.Now);
    }

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        => throw new NotSupportedException();
}

/// <summary>UTC DateTime → Persian date, optionally with the "long" parameter.</summary>
public sealed class PersianDateConverter : IValueConverter
{
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
    {
        if (value is not DateTime timestamp)
        {
            return string.Empty;
        }

        DateTime local = timestamp.Kind == DateTimeKind.Utc
            ? timestamp.ToLocalTime()
            : timestamp;
        // Only the exact string "long" selects the long form; null or any other parameter gives
        // the short date.
        return parameter as string == "long"
            ? PersianFormat.LongDate(local)
            : PersianFormat.ShortDate(local);
    }

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        => throw new NotSupportedException();
}
