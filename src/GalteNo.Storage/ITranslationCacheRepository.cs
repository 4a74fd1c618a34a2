/*
 * Async contract for cached translations grouped by integer content id. It covers capped reads,
 * counts, bulk upsert and add-only insert, paged search, single-line edits, sync tracking, and
 * deletion of one line, one content id or the whole cache. GetUnsyncedAsync and MarkSyncedAsync
 * form a pair: a caller fetches a capped batch of pending lines and then flags those same lines
 * once handled.
 */
using System.Text.Json;
using Microsoft.EntityFrameworkCore;
using GalteNo.Common;
using GalteNo.Domain.Translation;

namespace GalteNo.Storage;

public interface ITranslationCacheRepository
{
    /// <summary>
    /// The limit caps how many lines come back, and providerId is optional.
    /// </summary>
    Task<IReadOnlyList<CachedTranslation>> GetForContentAsync(
        int contentId, int limit, string? providerId = null, CancellationToken cancellationToken = default);

    Task<int> CountForContentAsync(int contentId, CancellationToken cancellationToken = default);

    Task UpsertRangeAsync(
        IReadOnlyList<CachedTranslation> entries,
        CancellationToken cancellationToken = default);

    Task<IReadOnlyList<TranslationCacheSummary>> ListAsync(
        CancellationToken cancellationToken = default);

    Task<int> DeleteContainingAsync(
        int contentId,
        string term,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Limit and offset page through matches; call CountMatchingAsync with the same content id and
    /// query to learn the total for paging.
    /// </summary>
    Task<IReadOnlyList<CachedTranslation>> SearchAsync(
        int contentId, string query, int limit, int offset,
        CancellationToken cancellationToken = default);

    Task<int> CountMatchingAsync(
        int contentId, string query, CancellationToken cancellationToken = default);

    Task UpdateTranslationAsync(
        CachedTranslation line, string translation,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// The limit sets the batch size; pass the returned lines to MarkSyncedAsync after handling
    /// them.
    /// </summary>
    Task<IReadOnlyList<CachedTranslation>> GetUnsyncedAsync(
        int contentId, int limit, CancellationToken cancellationToken = default);

    Task MarkSyncedAsync(
        IReadOnlyList<CachedTranslation> lines,
        CancellationToken cancellationToken = default);

    Task<int> AddMissingAsync(
        IReadOnlyList<CachedTranslation> entries,
        CancellationToken cancellationToken = default);

    Task DeleteLineAsync(
        CachedTranslation line,
        CancellationToken cancellationToken = default);

    Task DeleteForContentAsync(
        int contentId,
        CancellationToken cancellationToken = default);

    Task DeleteAllAsync(
        CancellationToken cancellationToken = default);
}
