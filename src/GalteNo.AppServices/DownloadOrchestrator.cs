/*
 * Queues every link of a download box with the download engine and records each link as a
 * persisted task, stopping at the first link the engine rejects. A call first rejects boxes that
 * need a purchase, then checks the engine is ready, then picks the destination root from the
 * override or the saved settings. For each link it builds a file name, adds it to the engine and
 * saves a task holding the engine's id and status. Once all parts are queued, the optional stats
 * reporter and library service are started without being awaited.
 */
using GalteNo.Common.Results;
using GalteNo.Download;
using GalteNo.Domain.Content;
using GalteNo.Domain.Downloads;
using GalteNo.Storage;

namespace GalteNo.AppServices;

internal sealed class DownloadOrchestrator : IDownloadOrchestrator
{
    private readonly IDownloadEngine _downloadEngine;
    private readonly IDownloadTaskRepository _downloadTaskRepository;
    private readonly ISettingsRepository _settingsRepository;
    private readonly IDownloadStatsReporter? _stats;
    private readonly ISiteLibraryService? _library;

    public DownloadOrchestrator(IDownloadEngine downloadEngine, IDownloadTaskRepository downloadTaskRepository, ISettingsRepository settingsRepository, IDownloadStatsReporter? stats = null, ISiteLibraryService? library = null)
    {
        _library = library;
        _downloadEngine = downloadEngine;
        _downloadTaskRepository = downloadTaskRepository;
        _settingsRepository = settingsRepository;
        _stats = stats;
    }

    public async Task<Result> StartDownloadAsync(int contentId, string contentTitle, DownloadBox box, string? contentCoverImageUrl = null, string? destinationFolderOverride = null, CancellationToken cancellationToken = default)
    {
        // Checked before the engine or settings are touched, so a rejected box leaves no folder or
        // task behind.
        if (box.IsPurchaseRequired)
        {
            return Result.Failure(new Error("Download.PurchaseRequired", "این باکس نیاز به خرید از سایت دارد و از داخل برنامه قابل دانلود نیست."));
        }

        var readiness = await _downloadEngine.EnsureReadyAsync(cancellationToken).ConfigureAwait(false);
        if (readiness.IsFailure)
        {
            return readiness;
        }

        var settings = await _settingsRepository.GetAsync(cancellationToken).ConfigureAwait(false);
        // A blank or whitespace-only override falls back to the settings folder.
        var destinationRoot = string.IsNullOrWhiteSpace(destinationFolderOverride) ? settings.DownloadFolder : destinationFolderOverride;
        // The resolver creates the folder on disk, so it exists before any link is added, and
        // every part of the box shares it.
        var destinationDirectory = DownloadPathResolver.ResolveBoxDirectory(destinationRoot, contentTitle, box.Title);

        for (var partIndex = 0; partIndex < box.Links.Count; partIndex++)
        {
            var link = box.Links[partIndex];
            var fileName = BuildFileName(link);

            var addResult = await _downloadEngine.AddDownloadAsync(link.Url, destinationDirectory, fileName, cancellationToken).ConfigureAwait(false);

            // The task is saved whether or not the add succeeded; on failure the engine id is null
            // and the status is "Error".
            var task = new DownloadTaskInfo(Guid.NewGuid(), contentId, contentTitle, box.Title, link.Title, partIndex, link.Url, destinationDirectory, fileName, addResult.IsSuccess ? addResult.Value : null, addResult.IsSuccess ? "Queued" : "Error", DateTime.UtcNow, 0, contentCoverImageUrl);
            await _downloadTaskRepository.AddAsync(task, cancellationToken).ConfigureAwait(false);

            // Returning here leaves earlier parts queued and their tasks saved, while later links
            // are never added.
            if (addResult.IsFailure)
            {
                return Result.Failure(addResult.Error);
            }
        }

        if (_stats != null)
        {
            // Not awaited, and reached only after every part queued, so one box counts once
            // however many parts it has.
            _ = _stats.ReportDownloadStartedAsync(contentId);
        }

        if (_library != null)
        {
            // Passing CancellationToken.None keeps the caller's token from cancelling this
            // background step.
            _ = Task.Run(() => _library.EnsureInLibraryAsync(new[] { contentId }), CancellationToken.None);
        }

        return Result.Success();
    }

    private static string BuildFileName(DownloadLink link)
    {
        var uri = new Uri(link.Url);
        var rawName = Path.GetFileName(uri.LocalPath);
        return string.IsNullOrWhiteSpace(rawName) ? $"{Guid.NewGuid():N}.part" : rawName;
    }
}
