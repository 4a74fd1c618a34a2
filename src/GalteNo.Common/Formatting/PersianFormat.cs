/*
 * Turns numbers, byte counts, time spans and dates into Persian UI text. Every numeric output goes
 * through Number or Digits, so ASCII digits become Persian digits and the separators are swapped
 * only after formatting with the invariant culture. Dates are split into Solar Hijri year, month
 * and day by one shared PersianCalendar, and weekday and month names come from the two lookup
 * arrays.
 */
using System.Globalization;
using System.Text;

namespace GalteNo.Common.Formatting;

/// <summary>Persian digits, sizes, durations and Solar Hijri (Shamsi) dates for the UI.</summary>
public static class PersianFormat
{
    private static readonly PersianCalendar Calendar = new();

    private static readonly string[] Months =
    [
        "فروردین", "اردیبهشت", "خرداد", "تیر", "مرداد", "شهریور",
        "مهر", "آبان", "آذر", "دی", "بهمن", "اسفند",
    ];

    // Indexed by DayOfWeek (Sunday = 0).
    private static readonly string[] Days =
    [
        "یکشنبه", "دوشنبه", "سه‌شنبه", "چهارشنبه", "پنجشنبه", "جمعه", "شنبه",
    ];

    /// <summary>ASCII digits become Persian digits (U+06F0–U+06F9); everything else stays.</summary>
    public static string Digits(string? text)
    {
        if (string.IsNullOrEmpty(text))
            return string.Empty;
        var sb = new StringBuilder(text.Length);
        foreach (var c in text)
            sb.Append(c is >= '0' and <= '9' ? (char)('\u06F0' + (c - '0')) : c);
        return sb.ToString();
    }

    /// <summary>An integer with Persian digits and the Persian thousands separator.</summary>
    public static string Number(long value) =>
        Digits(value.ToString("#,0", CultureInfo.InvariantCulture)).Replace(',', '٬');

    /// <summary>
    /// Each decimal place is an optional '#', so trailing zeros drop: 1.50 with decimals 2 formats
    /// as "1.5", then becomes "۱٫۵".
    /// </summary>
    public static string Number(double value, int decimals = 0) =>
        Digits(value.ToString("#,0." + new string('#', decimals), CultureInfo.InvariantCulture))
            .Replace(',', '٬').Replace('.', '٫');

    /// <summary>A 0–1 fraction as a whole percent, e.g. 0.42 → "۴۲٪".</summary>
    public static string Percent(double fraction) => Number(Math.Round(fraction * 100), 0) + "٪";

    /// <summary>
    /// Negative counts are clamped to zero, and larger units get more decimals: 1,572,864 bytes is
    /// 1.5 MB, shown as "۱٫۵ مگابایت".
    /// </summary>
    public static string Bytes(long bytes)
    {
        const double Kb = 1024, Mb = Kb * 1024, Gb = Mb * 1024, Tb = Gb * 1024;
        var b = (double)Math.Max(0, bytes);
        return b switch
        {
            >= Tb => Number(b / Tb, 2) + " ترابایت",
            >= Gb => Number(b / Gb, 1) + " گیگابایت",
            >= Mb => Number(b / Mb, 1) + " مگابایت",
            >= Kb => Number(b / Kb, 0) + " کیلوبایت",
            _ => Number((long)b) + " بایت",
        };
    }

    /// <summary>Hours and minutes ("۲ ساعت و ۵ دقیقه"); under a minute it is counted in seconds.</summary>
    public static string Duration(TimeSpan span)
    {
        if (span < TimeSpan.Zero)
            span = TimeSpan.Zero;
        // TotalHours is truncated and days fold into hours, so one day and two minutes reads as 24
        // hours and 2 minutes.
        var hours = (long)span.TotalHours;
        if (hours == 0 && span.Minutes == 0)
            return Number(span.Seconds) + " ثانیه";
        // Seconds are dropped once there is a whole minute: 90 seconds gives "۱ دقیقه".
        if (hours == 0)
            return Number(span.Minutes) + " دقیقه";
        return span.Minutes == 0
            ? Number(hours) + " ساعت"
            : Number(hours) + " ساعت و " + Number(span.Minutes) + " دقیقه";
    }

    public static string DurationSeconds(double seconds) => Duration(TimeSpan.FromSeconds(Math.Max(0, seconds)));

    /// <summary>"… ago" for a past local time, compared with <paramref name="nowLocal"/>.</summary>
    public static string Relative(DateTime local, DateTime nowLocal)
    {
        var ago = nowLocal - local;
        // A negative gap, meaning a time later than nowLocal, also lands here and reads as "just
        // now".
        if (ago < TimeSpan.FromMinutes(1))
            return "همین حالا";
        if (ago < TimeSpan.FromHours(1))
            return Number(ago.Minutes) + " دقیقه پیش";
        if (ago < TimeSpan.FromDays(1))
            return Number((long)ago.TotalHours) + " ساعت پیش";
        // This is reached only after 24 hours have passed. Something 20 hours ago on the previous
        // calendar day still reads as hours ago.
        if (nowLocal.Date - local.Date == TimeSpan.FromDays(1))
            return "دیروز";
        if (ago < TimeSpan.FromDays(30))
            return Number((long)ago.TotalDays) + " روز پیش";
        return ShortDate(local);
    }

    /// <summary>Weekday, day, month name and year, e.g. "پنجشنبه ۳۰ اسفند ۱۴۰۳".</summary>
    public static string LongDate(DateTime local)
    {
        var (year, month, day) = ToShamsi(local);
        return $"{DayName(local)} {Number(day)} {MonthName(month)} {Digits(year.ToString(CultureInfo.InvariantCulture))}";
    }

    /// <summary>"۱۴۰۳/۱۲/۳۰".</summary>
    public static string ShortDate(DateTime local)
    {
        var (year, month, day) = ToShamsi(local);
        return Digits($"{year:0000}/{month:00}/{day:00}");
    }

    public static string DayName(DateTime date) => Days[(int)date.DayOfWeek];

    /// <summary>
    /// The month must be 1–12; any other value falls outside the array.
    /// </summary>
    public static string MonthName(int month) => Months[month - 1];

    public static (int year, int month, int day) ToShamsi(DateTime date) =>
        (Calendar.GetYear(date), Calendar.GetMonth(date), Calendar.GetDayOfMonth(date));
}
