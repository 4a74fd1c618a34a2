/*
 * Pins the Persian formatting helpers: Persian digits with Persian thousands and decimal
 * separators, byte and duration units, relative times against a fixed now, and Shamsi dates.
 */
using GalteNo.Common.Formatting;

namespace GalteNo.Tests.Common;

public class PersianFormatTests
{
    [Fact]
    public void Digits_and_numbers_use_persian_digits_and_separators()
    {
        // Only digits are replaced, letters and punctuation stay as they are, and null gives an
        // empty string.
        Assert.Equal("v۱.۲ (a۰۹)", PersianFormat.Digits("v1.2 (a09)"));
        Assert.Equal("", PersianFormat.Digits(null));
        Assert.Equal("۱٬۲۳۴٬۵۶۷", PersianFormat.Number(1234567L));
        // With 2 decimals 1234.567 rounds to 1234.57. Without a decimals argument 1234.6 rounds to
        // a whole 1235.
        Assert.Equal("۱٬۲۳۴٫۵۷", PersianFormat.Number(1234.567, 2));
        Assert.Equal("۱٬۲۳۵", PersianFormat.Number(1234.6));
        Assert.Equal("۴۲٪", PersianFormat.Percent(0.42));
        // 0.999 rounds up to 100 percent rather than being cut to 99.
        Assert.Equal("۱۰۰٪", PersianFormat.Percent(0.999));
    }

    /// <summary>
    /// Negative sizes clamp to zero bytes and anything under 1024 stays in bytes. Units step by
    /// 1024: 1572864 is 1.5 times 1024 squared, and 1374389534720 is 1.25 times 1024 to the fourth.
    /// Trailing zeros are dropped, as 2048 shows with no decimals.
    /// </summary>
    [Theory]
    [InlineData(-5L, "۰ بایت")]
    [InlineData(1023L, "۱٬۰۲۳ بایت")]
    [InlineData(2048L, "۲ کیلوبایت")]
    [InlineData(1572864L, "۱٫۵ مگابایت")]
    [InlineData(1073741824L, "۱ گیگابایت")]
    [InlineData(1374389534720L, "۱٫۲۵ ترابایت")]
    public void Bytes_picks_the_unit_and_its_decimals(long bytes, string expected) =>
        Assert.Equal(expected, PersianFormat.Bytes(bytes));

    /// <summary>
    /// 330 seconds shows 5 minutes, so partial minutes are cut rather than rounded. 93900 seconds
    /// is 26 hours plus 300 seconds, giving hours and minutes together.
    /// </summary>
    [Theory]
    [InlineData(-5, "۰ ثانیه")]
    [InlineData(45, "۴۵ ثانیه")]
    [InlineData(330, "۵ دقیقه")]
    [InlineData(7200, "۲ ساعت")]
    [InlineData(93900, "۲۶ ساعت و ۵ دقیقه")]
    public void Duration_counts_hours_minutes_or_seconds(int seconds, string expected) =>
        Assert.Equal(expected, PersianFormat.Duration(TimeSpan.FromSeconds(seconds)));

    [Theory]
    [InlineData(0.5, "همین حالا")]
    [InlineData(5, "۵ دقیقه پیش")]
    [InlineData(180, "۳ ساعت پیش")]
    [InlineData(26 * 60, "دیروز")]
    [InlineData(3 * 24 * 60, "۳ روز پیش")]
    [InlineData(40 * 24 * 60, "۱۴۰۲/۱۱/۲۰")]
    public void Relative_describes_how_long_ago(double minutesAgo, string expected)
    {
        // A fixed now keeps the cases stable. 26 hours back reads as yesterday, while 40 days back
        // falls past the relative wording into a short Shamsi date.
        var now = new DateTime(2024, 3, 20, 10, 0, 0);
        Assert.Equal(expected, PersianFormat.Relative(now.AddMinutes(-minutesAgo), now));
    }

    [Fact]
    public void Gregorian_dates_become_shamsi()
    {
        // 2024-03-20 is Nowruz 1403; 1403 is a leap year, so Esfand has a 30th day (2025-03-20, a Thursday).
        Assert.Equal("۱۴۰۳/۰۱/۰۱", PersianFormat.ShortDate(new DateTime(2024, 3, 20)));
        // 2024-09-22 is the first day of the seventh month, the point where Shamsi months change
        // from 31 to 30 days.
        Assert.Equal("۱۴۰۳/۰۷/۰۱", PersianFormat.ShortDate(new DateTime(2024, 9, 22)));
        Assert.Equal("پنجشنبه ۳۰ اسفند ۱۴۰۳", PersianFormat.LongDate(new DateTime(2025, 3, 20)));
        Assert.Equal("جمعه ۱ فروردین ۱۴۰۴", PersianFormat.LongDate(new DateTime(2025, 3, 21)));
    }
}
