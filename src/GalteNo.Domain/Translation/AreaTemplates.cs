namespace GalteNo.Domain.Translation;

/// <summary>
/// قالب\u200cهای اندازه\u200cگیری برای مناطقی که متن آن\u200cها ثابت نیست: زیرنویس بین بازی\u200cها
/// جابه\u200cجا می\u200cشود و لازم نیست هر قطعه را به دقت بکشید — نواری را که زیرنویس در آن
/// پیدا می\u200cشود، بگیرید.
/// </summary>
public static class AreaTemplates
{
    /// <summary>
    /// Each region reads as left, top, width and height in screen fractions, so the bottom subtitle
    /// band runs from 0.78 to 0.98 of the height. The last template has only exclusions: it keeps
    /// the whole screen minus an 8% band at the top and at the bottom.
    /// </summary>
    public static IReadOnlyList<Template> All { get; } =
    [
        new(
            Name: "زیرنویس پایین صفحه",
            Description: "نوار زیرنویس: پایین\u200cترین ۲۲٪ صفحه، با کمی حاشیه از دو طرف",
            Includes: [new NormalizedCaptureRegion(0.08, 0.78, 0.84, 0.20) { Name = "زیرنویس" }],
            Excludes: []),

        new(
            Name: "زیرنویس بالای صفحه",
            Description: "نوار بالای صفحه برای بازی\u200cهایی که توضیح را بالا می\u200cگذارند",
            Includes: [new NormalizedCaptureRegion(0.08, 0.02, 0.84, 0.20) { Name = "متن بالا" }],
            Excludes: []),

        new(
            Name: "کادر گفتگو",
            Description: "کادر دیالوگ مرسوم در بازی\u200cهای نقش\u200cآفرینی: ۳۵٪ پایین صفحه",
            Includes: [new NormalizedCaptureRegion(0.05, 0.62, 0.90, 0.36) { Name = "کادر گفتگو" }],
            Excludes: []),

        new(
            Name: "منو و فهرست",
            Description: "نیمه\u200Cی راست\u200Cوسط صفحه، جایی که منوها و توضیح آیتم\u200Cها می\u200Cآیند",
            Includes: [new NormalizedCaptureRegion(0.30, 0.10, 0.68, 0.80) { Name = "منو" }],
            Excludes: []),

        new(
            Name: "کل صفحه بدون نوار ابزار",
            Description: "کل صفحه به جز ۸٪ بالا و ۸٪ پایین (امتیاز، نوار وضعیت، دکمه\u200Cها)",
            Includes: [],
            Excludes: [
                new NormalizedCaptureRegion(0, 0, 1, 0.08) { Name = "نوار بالا" },
                new NormalizedCaptureRegion(0, 0.92, 1, 0.08) { Name = "نوار پایین" },
            ]),
    ];

    /// <summary>
    /// یک قالب: نام، توضیح، و ناحیه\u200cهایی که گرفته یا کنار گذاشته می\u200cشوند.
    /// </summary>
    public sealed record Template(
        string Name,
        string Description,
        IReadOnlyList<NormalizedCaptureRegion> Includes,
        IReadOnlyList<NormalizedCaptureRegion> Excludes);
}
