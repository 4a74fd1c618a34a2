using GalteNo.Api;
using GalteNo.Common.Results;

namespace GalteNo.AppServices;

/// <summary>
/// The community cache exchange over the server's translation routes. Share submits the
/// game's local cache, and take validates the selected snapshot before writing it into the
/// same cache file the overlay translates from.
/// </summary>
public interface ITranslationSharingService
{
    /// <summary>Approved snapshots for one game.</summary>
    Task<Result<IReadOnlyList<SharedTranslationInfo>>> ListAsync(
        int contentId, SharedTranslationSort sort, CancellationToken cancellationToken = default);

    /// <summary>Adopts one shared snapshot into the local cache.</summary>
    /// <param name="submissionId">Must come from this game's <see cref="ListAsync"/> result.</param>
    Task<Result<SharedTranslationApplied>> TakeAsync(
        int contentId, int submissionId, CancellationToken cancellationToken = default);

    /// <summary>Uploads the game's local cache for sharing.</summary>
    Task<Result> ShareAsync(int contentId, CancellationToken cancellationToken = default);
}
