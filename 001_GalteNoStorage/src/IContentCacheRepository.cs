using GalteNo.Domain.Content;

namespace GalteNo.Storage;

/// <summary>
/// Catalogue summary cache.
/// </summary>
public interface IContentCacheRepository
{
    Task<IReadOnlyList<ContentSummary>> GetAllAsync(CancellationToken cancellationToken = default);

    /// <summary>
    /// Inserts new entries and overwrites the ones already present.
    /// </summary>
    Task UpsertRangeAsync(IReadOnlyList<ContentSummary> summaries, CancellationToken cancellationToken = default);

    Task ClearAsync(CancellationToken cancellationToken = default);

    Task<int> CountAsync(CancellationToken cancellationToken = default);

    /// <summary>
    /// Cached summaries whose title or Persian title contains the query, ignoring case; an empty
    /// query gives every summary.
    /// </summary>
    Task<IReadOnlyList<ContentSummary>> FilterAsync(string query, CancellationToken cancellationToken = default);

    /// <summary>
    /// The cached detail JSON of one game, or null when none is cached.
    /// </summary>
    Task<string?> GetDetailJsonAsync(int contentId, CancellationToken cancellationToken = default);
}
