/*
 * Converts content feed DTOs into domain models. A list response becomes a ContentPage of
 * summaries plus pagination, and a single post becomes a ContentDetail whose specifications,
 * system requirements and download boxes are mapped by private overloads. Title, Type and Url fall
 * back to empty strings and absent lists become empty collections, so callers can enumerate
 * without null checks; optional scalars pass through as given.
 */
using GalteNo.Api.Dto;
using GalteNo.Domain.Content;
using GalteNo.Domain.Enums;

namespace GalteNo.Api;

/// <summary>
/// تبدیل DTO های feed محتوا به مدل دامنه.
/// </summary>
internal static class ContentFeedMapper
{
    public static ContentPage ToDomain(FeedPostListResponseDto dto)
    {
        // A null Data array yields an empty Items list rather than an exception.
        var items = (dto.Data ?? [])
            .Select(ToDomain)
            .ToList();

        // Without Meta, a default meta object is used, so the pagination fields take that type's
        // defaults.
        var meta = dto.Meta ?? new FeedPaginationMetaDto();
        var pagination = new PaginationInfo(
            CurrentPage: meta.CurrentPage,
            LastPage: meta.LastPage,
            PerPage: meta.PerPage,
            Total: meta.Total);

        return new ContentPage
        {
            Items = items,
            Pagination = pagination
        };
    }

    /// <summary>
    /// Uses the same fallbacks as the detail overload so list and detail views agree on Title, Type
    /// and collections; PersianTitle and CoverImage stay nullable.
    /// </summary>
    public static ContentSummary ToDomain(FeedPostSummaryDto dto) =>
        new()
        {
            Id = dto.Id,
            Title = dto.Title ?? string.Empty,
            PersianTitle = dto.PersianTitle,
            Type = dto.Type ?? string.Empty,
            CoverImageUrl = dto.CoverImage,
            ReleaseYear = dto.ReleaseYear,
            Platforms = dto.Platforms ?? [],
            Features = dto.Features ?? []
        };

    /// <summary>
    /// PublishedAt is kept unparsed as PublishedAtRaw. Specifications always receives a value,
    /// while SystemRequirements may be null.
    /// </summary>
    public static ContentDetail ToDomain(FeedPostDto dto) =>
        new()
        {
            Id = dto.Id,
            Title = dto.Title ?? string.Empty,
            PersianTitle = dto.PersianTitle,
            Type = dto.Type ?? string.Empty,
            CoverImageUrl = dto.CoverImage,
            ReleaseYear = dto.ReleaseYear,
            Platforms = dto.Platforms ?? [],
            Features = dto.Features ?? [],
            Description = dto.Description,
            GameVersion = dto.GameVersion,
            GameValue = dto.GameValue,
            Genres = dto.Genres ?? [],
            AgeRating = dto.AgeRating,
            PublishedAtRaw = dto.PublishedAt,
            Status = dto.Status,
            Gallery = dto.Gallery ?? [],
            Specifications = ToDomain(dto.Specifications),
            SystemRequirements = ToDomain(dto.SystemRequirements),
            DownloadBoxes = (dto.DownloadLinks ?? [])
                .Select(ToDomain)
                .ToList(),
            InstallationGuide = dto.InstallationGuide,
            UpdateInfo = dto.UpdateInfo
        };

    /// <summary>
    /// An absent block returns the shared Empty instance, so this mapper never leaves
    /// Specifications null.
    /// </summary>
    private static ContentSpecifications ToDomain(FeedSpecificationsDto? dto)
    {
        if (dto is null)
            return ContentSpecifications.Empty;

        return new()
        {
            Developers = dto.Developers ?? [],
            Publishers = dto.Publishers ?? [],
            Collections = dto.Collections ?? [],
            Countries = dto.Countries ?? []
        };
    }

    /// <summary>
    /// Unlike specifications, an absent block stays null, and a present block may still have a null
    /// Minimum or Recommended.
    /// </summary>
    private static ContentSystemRequirements? ToDomain(FeedSystemRequirementsDto? dto)
    {
        if (dto is null)
            return null;

        return new()
        {
            Minimum = ToDomain(dto.Minimum),
            Recommended = ToDomain(dto.Recommended)
        };
    }

    /// <summary>
    /// Os becomes OperatingSystem; CPU and GPU lists default to empty, while the size and DirectX
    /// values pass through unchanged.
    /// </summary>
    private static HardwareConfig? ToDomain(FeedHardwareConfigDto? dto)
    {
        if (dto is null)
            return null;

        return new()
        {
            Requirement = dto.Requirement,
            OperatingSystem = dto.Os,
            Cpus = (dto.Cpus ?? []).Select(ToDomain).ToList(),
            Gpus = (dto.Gpus ?? []).Select(ToDomain).ToList(),
            VramGb = dto.VramGb,
            RamGb = dto.RamGb,
            StorageGb = dto.StorageGb,
            DirectX = dto.DirectX
        };
    }

    /// <summary>
    /// Produces the same HardwareItem shape as the benchmark client, so feed requirements and
    /// reference scores can be compared.
    /// </summary>
    private static HardwareItem ToDomain(FeedHardwareItemDto dto) =>
        new()
        {
            Model = dto.Model,
            BenchmarkScore = dto.BenchmarkScore
        };

    /// <summary>
    /// The source's Sell flag becomes IsPurchaseRequired, and a null link list becomes an empty
    /// one.
    /// </summary>
    private static DownloadBox ToDomain(FeedDownloadBoxDto dto) =>
        new()
        {
            Title = dto.Title ?? string.Empty,
            Description = dto.Description,
            // نگاشت مقدار رشته‌ای type به enum داخلی.
            BoxType = ParseBoxType(dto.Type),
            IsPurchaseRequired = dto.Sell,
            Links = (dto.Links ?? []).Select(ToDomain).ToList()
        };

    private static DownloadLink ToDomain(FeedDownloadLinkDto dto) =>
        new()
        {
            Title = dto.Title ?? string.Empty,
            SizeMb = dto.SizeMb,
            Url = dto.Url ?? string.Empty
        };

    /// <summary>
    /// Matching is case-insensitive, so "Dubbed" and "DUBBED" both give Dubbed; null or any
    /// unlisted value, such as "trailer", gives Unknown instead of throwing.
    /// </summary>
    private static DownloadBoxType ParseBoxType(string? type) => type?.ToLowerInvariant() switch
    {
        "default" => DownloadBoxType.Default,
        "subtitle" => DownloadBoxType.Subtitle,
        "dubbed" => DownloadBoxType.Dubbed,
        _ => DownloadBoxType.Unknown
    };
}
