using GalteNo.Api;
using GalteNo.Domain.Content;

namespace GalteNo.AppServices;

/// <summary>
/// منطق «همین دانلودِ ثبت‌شده را به این حساب می‌دهیم یا نه».
/// </summary>
public static class EntitlementLogic
{
    public const string PurchaseMessage =
        "این بخش نیاز به خرید دارد و در حساب شما فعال نیست. از سایت خرید کنید، سپس دوباره دانلود را بزنید.";

    public const string SignInMessage =
        "برای دانلود این بخش باید وارد حساب خود شوید.";

    public const string ExpiredMessage =
        "نشست شما پایان یافته است. دوباره وارد شوید.";

    /// <summary>
    /// بخشِ همسان را در حسابِ تازه پیدا می‌کند.
    /// </summary>
    /// <remarks>
    /// کلید، «عنوان» است. میان بخش‌های هم‌عنوان، آن که قابل دانلود است و لینک دارد
    /// ترجیح داده می‌شود؛ وگرنه نخستینِ آن‌ها برگردانده می‌شود.
    /// </remarks>
    public static PublicContentBox? Pick(
        IReadOnlyList<PublicContentBox> boxes, string title)
    {
        // A null title is treated as empty, so it matches only boxes whose trimmed title is empty.
        // Matching ignores case and surrounding spaces.
        string wanted = (title ?? string.Empty).Trim();
        List<PublicContentBox> alike = boxes
            .Where(b => string.Equals(b.Title.Trim(), wanted, StringComparison.OrdinalIgnoreCase))
            .ToList();
        // Among boxes with the same title, a downloadable one with links wins, even if it is not
        // first. Otherwise the first match is returned, or null if nothing matches.
        return alike.FirstOrDefault(b => b.CanDownload && b.Links.Count > 0)
            ?? alike.FirstOrDefault();
    }

    /// <summary>
    /// با فهرستِ حسابِ تازه، از نو جدول تصمیم را می‌زند.
    /// </summary>
    public static EntitlementResult Decide(DownloadBox original, PublicContentBox? candidate)
    {
        // The checks run in a fixed order: missing box, then not purchased, then no links. Only a
        // box that passes all three is granted.
        if (candidate is null)
        {
            return new EntitlementResult(EntitlementOutcome.Unavailable, null,
                "این بخش در حساب شما پیدا نشد. دوباره تلاش کنید.");
        }

        if (!candidate.CanDownload)
        {
            return new EntitlementResult(EntitlementOutcome.PurchaseRequired, null, PurchaseMessage);
        }

        if (candidate.Links.Count == 0)
        {
            return new EntitlementResult(EntitlementOutcome.Unavailable, null,
                "سرور لینک دانلودی برای این بخش نداد. کمی بعد دوباره تلاش کنید.");
        }

        // Title, description and type come from the stored box; only the links come from the fresh
        // account list. IsPurchaseRequired is set to false because this account has just been
        // granted the section.
        var box = new DownloadBox
        {
            Title = original.Title,
            Description = original.Description,
            BoxType = original.BoxType,
            IsPurchaseRequired = false,
            Links = candidate.Links,
        };
        return new EntitlementResult(EntitlementOutcome.Granted, box, string.Empty);
    }
}
