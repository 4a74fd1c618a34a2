using GalteNo.Common.Results;

namespace GalteNo.AppServices;

/// <summary>
/// Checks an installed game's files and finds what Play should start.
/// </summary>
public interface IInstallHealthService
{
    /// <summary>
    /// Health of one game's install, read from its install record and files on disk.
    /// </summary>
    Task<HealthReport> CheckAsync(int contentId, CancellationToken cancellationToken = default);

    /// <summary>The game's main executable for Play: the configured <c>Mapping.Main</c> if it resolves, else the first resolvable path from the detail's <c>ExecuteFiles</c>.</summary>
    Task<Result<string>> FindExecutableAsync(int contentId, CancellationToken cancellationToken = default);
}
