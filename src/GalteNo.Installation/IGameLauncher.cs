/*
 * Launches an installed game, yielding an int result, and exposes a ProcessExited event.
 */
using GalteNo.Common.Results;
using GalteNo.Domain.Installation;

namespace GalteNo.Installation;

public interface IGameLauncher
{
    event EventHandler<GameProcessExitedEventArgs>? ProcessExited;

    Task<Result<int>> LaunchAsync(
        InstalledGame game,
        CancellationToken cancellationToken = default);
}
