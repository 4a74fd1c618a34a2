using GalteNo.Common.Results;
using GalteNo.Domain.Translation;

namespace GalteNo.AppServices;

/// <summary>
/// A game's setting-and-tone card for the translation.
/// </summary>
public interface IGameAtmosphereService
{
    /// <summary>Raised with the content id whose card or preparation changed.</summary>
    event EventHandler<int>? Changed;

    Task<GameAtmosphere?> GetAsync(int contentId, CancellationToken cancellationToken = default);

    bool IsPreparing(int contentId);

    PreparationCost? LastCostOf(int contentId);

    /// <summary>The question the model asked about the game, while unanswered.</summary>
    string? PendingQuestionOf(int contentId);

    Task<Result<GameAtmosphere>> PrepareAsync(int contentId, bool applyToSession, string? playerNote = null, CancellationToken cancellationToken = default);

    Task AdoptAsync(int contentId, string? description, string? brief, bool applyToSession, CancellationToken cancellationToken = default);

    Task<Result> SaveAsync(int contentId, string? description, string? brief, bool applyToSession, CancellationToken cancellationToken = default);

    Task EnsurePreparedAsync(int contentId, bool applyToSession, CancellationToken cancellationToken = default);
}
