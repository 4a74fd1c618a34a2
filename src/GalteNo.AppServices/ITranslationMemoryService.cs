using GalteNo.Common.Results;
using GalteNo.Domain.Translation;

namespace GalteNo.AppServices;

/// <summary>
/// Memory page over one game's local translation cache: paged search by original or
/// translation text, plus editing and deleting single rows.
/// </summary>
public interface ITranslationMemoryService
{
    /// <summary>
    /// One filtered page of the game's cache.
    /// </summary>
    Task<TranslationMemoryPage> SearchAsync(
        int contentId, string query, int offset, int limit, CancellationToken cancellationToken = default);

    /// <summary>Rewrites one row's translation.</summary>
    Task<Result> EditAsync(CachedTranslation line, string translation,
        CancellationToken cancellationToken = default);

    /// <summary>Removes one row.</summary>
    Task<Result> DeleteAsync(CachedTranslation line, CancellationToken cancellationToken = default);
}
