using GalteNo.Common.Results;

namespace GalteNo.AppServices;

/// <summary>
/// Adds a game that did not come from the site, from its executable.
/// </summary>
public interface IExternalGameService
{
    Task<ExternalGamePreview> PreviewAsync(string executablePath, CancellationToken cancellationToken = default);

    /// <summary>The new game's content id.</summary>
    Task<Result<int>> AddAsync(ExternalGameRequest request, CancellationToken cancellationToken = default);
}
