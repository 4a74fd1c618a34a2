/*
 * Stores per-game translation profiles keyed by content id: get one, which may be null, list all,
 * upsert or delete.
 */
using GalteNo.Domain.Translation;

namespace GalteNo.Storage;

public interface IGameTranslationProfileRepository
{
    Task<GameTranslationProfile?> GetByContentIdAsync(int contentId, CancellationToken cancellationToken = default);

    Task<IReadOnlyList<GameTranslationProfile>> GetAllAsync(CancellationToken cancellationToken = default);

    // Inserts or overwrites the profile for profile.ContentId.
    Task UpsertAsync(GameTranslationProfile profile, CancellationToken cancellationToken = default);

    /// <summary>
    /// DeleteAsync removes a profile by content id, the same key that UpsertAsync uses.
    /// </summary>
    Task DeleteAsync(int contentId, CancellationToken cancellationToken = default);
}
