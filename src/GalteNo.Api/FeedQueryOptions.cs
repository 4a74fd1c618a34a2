namespace GalteNo.Api;

/// <summary>
/// گزینه‌های دریافت feed محتوا.
/// </summary>
public sealed record FeedQueryOptions
{
    /// <summary>شماره صفحه؛ پیش‌فرض صفحه اول.</summary>
    public int Page { get; init; } = 1;

    /// <summary>تعداد در صفحه؛ پیش‌فرض ۲۰.</summary>
    public int Limit { get; init; } = 20;

    /// <summary>فقط مواردی که بعد از این زمان تغییر / افزوده شده‌اند (initial sync / delta).</summary>
    public DateTimeOffset? ModifiedSince { get; init; }
}
