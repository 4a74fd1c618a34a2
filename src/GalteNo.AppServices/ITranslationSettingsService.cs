using GalteNo.Common.Results;
using GalteNo.Domain.Translation;

namespace GalteNo.AppServices;

public interface ITranslationSettingsService
{
    /// <summary>
    /// Global translation settings, or defaults when none were saved.
    /// </summary>
    Task<TranslationSettings> GetAsync(CancellationToken cancellationToken = default);
    /// <summary>
    /// Saving affects new translations; cached lines keep their earlier wording.
    /// </summary>
    Task<Result> SaveAsync(TranslationSettings settings, CancellationToken cancellationToken = default);

    /// <summary>Lists all saved capture regions across games (for the Capture page's dropdown).</summary>
    Task<IReadOnlyList<SavedCaptureRegion>> GetSavedRegionsAsync(CancellationToken cancellationToken = default);

    /// <summary>Removes a game's manual capture region.</summary>
    Task<Result> ClearCaptureRegionAsync(int contentId, CancellationToken cancellationToken = default);

    /// <summary>Every install folder that has a translation cache.</summary>
    Task<IReadOnlyList<GameCacheInfo>> GetCachesAsync(CancellationToken cancellationToken = default);

    /// <summary>Per-game backend override; null means follow the global choice.</summary>
    Task<TranslationProviderKind?> GetGameProviderAsync(int contentId, CancellationToken cancellationToken = default);

    /// <summary>
    /// Null clears the override, so the game follows the global provider again.
    /// </summary>
    Task<Result> SetGameProviderAsync(
        int contentId, TranslationProviderKind? provider, CancellationToken cancellationToken = default);

    /// <summary>Deletes one game's translation cache.</summary>
    Task<Result> ClearCacheAsync(int contentId, CancellationToken cancellationToken = default);

    /// <summary>Deletes every game's translation cache, e.g. after switching the model.</summary>
    Task<Result> ClearAllCachesAsync(CancellationToken cancellationToken = default);

    /// <summary>Games that have a glossary database.</summary>
    Task<IReadOnlyList<GameGlossaryInfo>> GetGlossaryGamesAsync(CancellationToken cancellationToken = default);

    /// <summary>Checks that the configured translation provider can be reached with the given settings.</summary>
    Task<Result<string>> TestProviderAsync(
        TranslationSettings settings, CancellationToken cancellationToken = default);
}
