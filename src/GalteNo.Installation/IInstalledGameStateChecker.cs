/*
 * Checks an installed game's state, returning a plain success or failure result.
 */
using GalteNo.Common.Results;
using GalteNo.Domain.Installation;

namespace GalteNo.Installation;

public interface IInstalledGameStateChecker
{
    Task<Result> CheckAsync(
        InstalledGame game,
        CancellationToken cancellationToken = default);
}
