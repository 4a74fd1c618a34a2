/*
 * Holds the full description of one content item, with game fields, specifications, system
 * requirements and download boxes. Every property is init-only, so an instance is fixed once
 * built, and list properties start empty rather than null.
 */
using GalteNo.Domain.Enums;

namespace GalteNo.Domain.Content;

public sealed class ContentDetail
{
    public required int Id { get; init; }

    public required string Title { get; init; }

    public string? PersianTitle { get; init; }

    public required string Type { get; init; }

    public string? CoverImageUrl { get; init; }

    public int? ReleaseYear { get; init; }

    public string? Description { get; init; }

    /// <summary>
    /// Compares Type without regard to case, so "Game" and "GAME" both count as a game.
    /// </summary>
    public bool IsGame => string.Equals(Type, "game", StringComparison.OrdinalIgnoreCase);

    public string? GameVersion { get; init; }

    public string? GameValue { get; init; }

    public string? AgeRating { get; init; }

    public string? PublishedAtRaw { get; init; }

    public string? Status { get; init; }

    public IReadOnlyList<string> Platforms { get; init; } = [];

    public IReadOnlyList<string> Features { get; init; } = [];

    public IReadOnlyList<string> Genres { get; init; } = [];

    public IReadOnlyList<string> Gallery { get; init; } = [];

    /// <summary>
    /// Defaults to the single shared Empty instance rather than a new object per item.
    /// </summary>
    public ContentSpecifications Specifications { get; init; } = ContentSpecifications.Empty;

    public ContentSystemRequirements? SystemRequirements { get; init; }

    public string? InstallationGuide { get; init; }

    public string? UpdateInfo { get; init; }

    public IReadOnlyList<DownloadBox> DownloadBoxes { get; init; } = [];
}
