using GalteNo.Common.Results;
using GalteNo.Domain.Content;

namespace GalteNo.AppServices;

/// <summary>
/// Starts the download of one section of a game.
/// </summary>
public interface IDownloadOrchestrator
{
    Task<Result> StartDownloadAsync(int contentId, string contentTitle, DownloadBox box, string? contentCoverImageUrl = null, string? destinationFolderOverride = null, CancellationToken cancellationToken = default);
}
