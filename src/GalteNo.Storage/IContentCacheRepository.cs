using GalteNo.Domain.Content;

namespace GalteNo.Storage;

/// <summary>
/// Caches content summaries locally: read them all, upsert a batch, clear the cache or count its
/// rows.
/// </summary>
public interface IContentCacheRepository
{
    Task<IReadOnlyList<ContentSummary>> GetAllAsync(CancellationToken cancellationToken = default);

    /// <summary>
    /// An upsert inserts new summaries and replaces existing ones.
    /// </summary>
    Task UpsertRangeAsync(IReadOnlyList<ContentSummary> summaries, CancellationToken cancellationToken = default);

    Task ClearAsync(CancellationToken cancellationToken = default);

    Task<int> CountAsync(CancellationToken cancellationToken = default);
}
