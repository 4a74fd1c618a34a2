/*
 * Checks the pure planning functions behind the activity chart: how time windows are laid out for
 * each range, and how totals turn into comparison and value labels. Every call is static and
 * receives a fixed now, so no clock is read.
 */
using GalteNo.Common.Formatting;
using GalteNo.UI.ViewModels;

namespace GalteNo.Tests.UI;

public sealed class ActivityChartPlanTests
{
    [Fact]
    public void Month_ends_today_and_labels_every_fifth_day_back_from_it()
    {
        // The last window runs from today's midnight to the next midnight, and 30 windows reach
        // back to now.Date minus 29 days. Counting back from the end, every fifth index (29, 24,
        // 19, 14, 9, 4) carries a label.
        var now = new DateTime(2026, 3, 25, 15, 30, 0);
        var windows = ActivityChartPlan.WindowsFor(ChartRange.Month, now);

        Assert.Equal(30, windows.Count);
        Assert.Equal(now.Date, windows[^1].From);
        Assert.Equal(now.Date.AddDays(1), windows[^1].To);
        Assert.Equal(now.Date.AddDays(-29), windows[0].From);
        Assert.Equal([4, 9, 14, 19, 24, 29], windows.Select((w, i) => (w, i)).Where(x => x.w.Label.Length > 0).Select(x => x.i));
        // In the week range, every window is labelled.
        Assert.All(ActivityChartPlan.WindowsFor(ChartRange.Week, now), w => Assert.NotEmpty(w.Label));
    }

    [Fact]
    public void Year_runs_twelve_persian_months_back_across_the_new_year()
    {
        // 1405/01/05: the first window is Ordibehesht of the year before.
        var windows = ActivityChartPlan.WindowsFor(ChartRange.Year, new DateTime(2026, 3, 25));

        Assert.Equal(12, windows.Count);
        Assert.Equal(PersianFormat.MonthName(2), windows[0].Label);
        Assert.Equal(PersianFormat.MonthName(1), windows[^1].Label);
        Assert.Equal(new DateTime(2026, 3, 21), windows[^1].From);
        // The windows are contiguous: each one ends where the next begins.
        Assert.Equal(windows[^2].To, windows[^1].From);
    }

    [Fact]
    public void Comparison_needs_a_minute_before_and_rounds_to_whole_percents()
    {
        // CompareText is blank when the earlier value is under 60, the minute of the test name.
        // 1001 against 1000 rounds to zero percent and reads as no change, and 300 against 600 is
        // 50 percent less. ValueText blanks values under 60 and shows 5400 as 1.5 with one
        // decimal, which is one and a half hours in seconds.
        Assert.Equal("", ActivityChartPlan.CompareText(600, 59));
        Assert.Equal("نسبت به بازه‌ی قبل: بدون تغییر", ActivityChartPlan.CompareText(1001, 1000));
        Assert.Equal($"نسبت به بازه‌ی قبل: {PersianFormat.Number(50)}٪ کمتر", ActivityChartPlan.CompareText(300, 600));
        Assert.Equal("", ActivityChartPlan.ValueText(59));
        Assert.Equal(PersianFormat.Number(1.5, 1), ActivityChartPlan.ValueText(5400));
    }
}
