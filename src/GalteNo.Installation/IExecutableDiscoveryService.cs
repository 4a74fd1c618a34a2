/*
 * Finds a game's executable under an install directory, given its title and an optional alternate
 * title.
 */
using GalteNo.Common.Results;

namespace GalteNo.Installation;

public interface IExecutableDiscoveryService
{
    Task<Result<ExecutableDiscoveryResult>> DiscoverAsync(
        string installDirectory,
        string contentTitle,
        string? alternateContentTitle = null,
        CancellationToken cancellationToken = default);
}
