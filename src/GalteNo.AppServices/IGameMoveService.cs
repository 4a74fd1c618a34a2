using GalteNo.Common.Results;

namespace GalteNo.AppServices;

/// <summary>
/// Moves an installed game's folder into another library folder and points its record there.
/// </summary>
public interface IGameMoveService
{
    /// <summary>
    /// Whether the game can be moved at all; with a destination, also whether it can go there.
    /// </summary>
    Task<Result> CheckAsync(int contentId, string? destinationLibrary, CancellationToken cancellationToken = default);

    /// <summary>
    /// Copies the folder with progress, checks the copy, rewrites the record's paths and then removes
    /// the old folder. A cancelled move leaves the game where it was.
    /// </summary>
    Task<Result<MoveOutcome>> MoveAsync(
        int contentId, string destinationLibrary, IProgress<MoveProgress> progress, CancellationToken cancellationToken);
}
