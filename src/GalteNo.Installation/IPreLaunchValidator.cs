/*
 * Validates an installed game before launch, returning success or a failure result.
 */
using GalteNo.Common.Results;
using GalteNo.Domain.Installation;

namespace GalteNo.Installation;

public interface IPreLaunchValidator
{
    Task<Result> ValidateAsync(
        InstalledGame game,
        CancellationToken cancellationToken = default);
}
