/*
 * Builds the time buckets for an activity chart and formats the figures shown on it. WindowsFor
 * turns a range and the current time into consecutive From/To windows, oldest first, each with a
 * possibly empty axis label and a tooltip title. ValueText formats a bucket's seconds as a short
 * bar value, and CompareText phrases the change from a previous total as a percentage.
 */
using GalteNo.Common.Formatting;

namespace GalteNo.UI.ViewModels;

public sealed record ChartWindow(DateTime From, DateTime To, string Label, string Title);

/// <summary>
/// Pure chart geometry: hourly, daily and Shamsi-month windows with their
/// axis labels and tooltip titles.
/// </summary>
public static class ActivityChartPlan
{
    public static IReadOnlyList<ChartWindow> WindowsFor(
        ChartRange range, DateTime now)
    {
        // Windows are added in chronological order, so callers can map list index to chart
        // position directly.
        var windows = new List<ChartWindow>();
        switch (range)
        {
            case ChartRange.Today:
                // Twenty-four one-hour windows starting at local midnight of now; only hours 0, 3,
                // 6 … 21 get an axis label so the axis stays readable, while every hour keeps a
                // full tooltip title.
                for (var hour = 0; hour < 24; hour++)
                {
                    var start = now.Date.AddHours(hour);
                    windows.Add(new ChartWindow(
                        start, start.AddHours(1),
                        hour % 3 == 0 ? PersianFormat.Number(hour) : "",
                        $"ساعت {PersianFormat.Number(hour)} تا {PersianFormat.Number(hour + 1)}"));
                }
                break;
            case ChartRange.Year:
                var calendar = new System.Globalization.PersianCalendar();
                var thisYear = calendar.GetYear(now);
                var thisMonth = calendar.GetMonth(now);
                // Walks back eleven months to the current Persian month, giving twelve month
                // windows ending with the current one.
                for (var back = 11; back >= 0; back--)
                {
                    var month = thisMonth - back;
                    var year = thisYear;
                    // Wraps into the previous Persian year; for example, current month 3 with back
                    // 11 gives −8, which becomes month 4 of the previous year.
                    while (month < 1) { month += 12; year--; }
                    var start = calendar.ToDateTime(year, month, 1, 0, 0, 0, 0);
                    // The last month's end is the first day of the next year, since month 13 is
                    // not valid for ToDateTime.
                    var end = month == 12
                        ? calendar.ToDateTime(year + 1, 1, 1, 0, 0, 0, 0)
                        : calendar.ToDateTime(year, month + 1, 1, 0, 0, 0, 0);
                    windows.Add(new ChartWindow(
                        start, end, PersianFormat.MonthName(month),
                        $"{PersianFormat.MonthName(month)} {PersianFormat.Number(year)}"));
                }
                break;
            default:
                // Any range other than Today or Year is treated as days: 7 for Week, otherwise 30,
                // with the last window being today.
                var count = range == ChartRange.Week ? 7 : 30;
                for (var i = 0; i < count; i++)
                {
                    // i = 0 is the oldest day; with count 7 it is today minus 6 days, and i = 6 is
                    // today.
                    var day = now.Date.AddDays(-(count - 1 - i));
                    var label = ChartMath.ShouldLabel(i, count)
                        ? range == ChartRange.Week
                            ? PersianFormat.DayName(day)
                            : PersianFormat.Number(PersianFormat.ToShamsi(day).day)
                        : "";
                    windows.Add(new ChartWindow(
                        day, day.AddDays(1), label,
                        $"{PersianFormat.DayName(day)} {PersianFormat.LongDate(day)}"));
                }
                break;
        }

        return windows;
    }

    /// <summary>
    /// Under a minute shows nothing; under an hour shows rounded minutes with a suffix; otherwise
    /// hours rounded to one decimal, so 5400 seconds gives 1.5.
    /// </summary>
    public static string ValueText(double seconds) =>
        seconds < 60 ? ""
        : seconds < 3600
            ? $"{PersianFormat.Number(Math.Round(seconds / 60), 1)}د"
            : PersianFormat.Number(Math.Round(seconds / 3600, 1), 1);

    public static string CompareText(double currentSeconds, double previousSeconds)
    {
        // Previous totals under a minute give no comparison, which also prevents dividing by zero.
        if (previousSeconds < 60)
        {
            return "";
        }

        // For example, current 150 and previous 100 give a ratio of 0.5, shown as 50% more;
        // changes that round to 0% use the no-change text.
        var ratio = (currentSeconds - previousSeconds) / previousSeconds;
        var percent = (int)Math.Round(Math.Abs(ratio) * 100);
        return percent == 0
            ? "نسبت به بازه‌ی قبل: بدون تغییر"
            : $"نسبت به بازه‌ی قبل: {PersianFormat.Number(percent)}٪ "
            + (ratio > 0 ? "بیشتر" : "کمتر");
    }
}
