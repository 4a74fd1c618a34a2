using GalteNo.Domain.Content;

namespace GalteNo.Api;

/// <summary>
/// جعبه دانلود ساده‌شده برای UI.
/// </summary>
public sealed record PublicContentBox(
    string Title,
    bool IsPurchaseRequired,
    bool CanDownload,
    IReadOnlyList<DownloadLink> Links);
