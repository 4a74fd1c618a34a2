namespace GalteNo.Api.Dto;

/// <summary>
/// One page of the content feed: <c>{ data: [...], meta: { currentPage, lastPage, perPage, total } }</c>.
/// Property names follow the Web JSON defaults (camelCase, read case-insensitively).
/// </summary>
internal sealed class FeedPostListResponseDto
{
    public List<FeedPostSummaryDto>? Data { get; init; }

    public FeedPaginationMetaDto? Meta { get; init; }
}

internal sealed class FeedPaginationMetaDto
{
    public int CurrentPage { get; init; }

    public int LastPage { get; init; }

    public int PerPage { get; init; }

    public int Total { get; init; }
}

internal class FeedPostSummaryDto
{
    public int Id { get; init; }

    public string? Title { get; init; }

    public string? PersianTitle { get; init; }

    public string? Type { get; init; }

    public string? CoverImage { get; init; }

    public int? ReleaseYear { get; init; }

    public List<string>? Platforms { get; init; }

    public List<string>? Features { get; init; }
}

/// <summary>A single post of the feed: the summary fields plus the detail page's content.</summary>
internal sealed class FeedPostDto : FeedPostSummaryDto
{
    public string? Description { get; init; }

    public string? GameVersion { get; init; }

    public string? GameValue { get; init; }

    public string? AgeRating { get; init; }

    public string? PublishedAt { get; init; }

    public string? Status { get; init; }

    public string? InstallationGuide { get; init; }

    public string? UpdateInfo { get; init; }

    public List<string>? Genres { get; init; }

    public List<string>? Gallery { get; init; }

    public FeedSpecificationsDto? Specifications { get; init; }

    public FeedSystemRequirementsDto? SystemRequirements { get; init; }

    public List<FeedDownloadBoxDto>? DownloadLinks { get; init; }
}

internal sealed class FeedSpecificationsDto
{
    public List<string>? Developers { get; init; }

    public List<string>? Publishers { get; init; }

    public List<string>? Collections { get; init; }

    public List<string>? Countries { get; init; }
}

internal sealed class FeedSystemRequirementsDto
{
    public FeedHardwareConfigDto? Minimum { get; init; }

    public FeedHardwareConfigDto? Recommended { get; init; }
}

internal sealed class FeedHardwareConfigDto
{
    public string? Requirement { get; init; }

    public string? Os { get; init; }

    public string? DirectX { get; init; }

    public List<FeedHardwareItemDto>? Cpus { get; init; }

    public List<FeedHardwareItemDto>? Gpus { get; init; }

    public double? VramGb { get; init; }

    public int? RamGb { get; init; }

    public int? StorageGb { get; init; }
}

internal sealed class FeedHardwareItemDto
{
    public string? Model { get; init; }

    public int? BenchmarkScore { get; init; }
}

/// <summary>A download box; <c>type</c> is "default", "subtitle" or "dubbed", and <c>sell</c> marks a paid box.</summary>
internal sealed class FeedDownloadBoxDto
{
    public string? Title { get; init; }

    public string? Description { get; init; }

    public string? Type { get; init; }

    public bool Sell { get; init; }

    public List<FeedDownloadLinkDto>? Links { get; init; }
}

internal sealed class FeedDownloadLinkDto
{
    public string? Title { get; init; }

    public string? Url { get; init; }

    public double SizeMb { get; init; }
}
