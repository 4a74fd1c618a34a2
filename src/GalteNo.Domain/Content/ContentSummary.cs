/*
 * Models paged listing results: a page pairs short content summaries with its pagination data, and
 * specifications group an item's credit lists. List properties default to empty.
 */
namespace GalteNo.Domain.Content;

public sealed class ContentPage
{
    public required IReadOnlyList<ContentSummary> Items { get; init; }

    public required PaginationInfo Pagination { get; init; }
}

public sealed class ContentSpecifications
{
    public IReadOnlyList<string> Developers { get; init; } = [];

    public IReadOnlyList<string> Publishers { get; init; } = [];

    public IReadOnlyList<string> Collections { get; init; } = [];

    public IReadOnlyList<string> Countries { get; init; } = [];

    /// <summary>
    /// Shared instance with four empty lists; init-only properties keep it unchanged after
    /// construction.
    /// </summary>
    public static readonly ContentSpecifications Empty = new();
}

public sealed class ContentSummary
{
    public required int Id { get; init; }

    public required string Title { get; init; }

    public string? PersianTitle { get; init; }

    public required string Type { get; init; }

    public string? CoverImageUrl { get; init; }

    public int? ReleaseYear { get; init; }

    /// <summary>
    /// Same case-insensitive "game" test as ContentDetail.IsGame.
    /// </summary>
    public bool IsGame => string.Equals(Type, "game", StringComparison.OrdinalIgnoreCase);

    public IReadOnlyList<string> Platforms { get; init; } = [];

    public IReadOnlyList<string> Features { get; init; } = [];
}
