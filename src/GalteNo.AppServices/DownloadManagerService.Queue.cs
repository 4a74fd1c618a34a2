using GalteNo.Common.Results;

namespace GalteNo.AppServices;

internal sealed partial class DownloadManagerService
{
    /// <summary>
    /// "Download now" on a queued group: its paused parts are let go, and all its parts move to the
    /// head of the engine's waiting line, in the order given.
    /// </summary>
    public async Task<Result> DownloadNowAsync(IReadOnlyList<Guid> taskIds, CancellationToken cancellationToken = default)
    {
        foreach (var taskId in taskIds)
        {
            var task = await FindAsync(taskId, cancellationToken).ConfigureAwait(false);
            if (task?.Status != "Paused") continue;
            var resumed = await ResumeAsync(taskId, cancellationToken).ConfigureAwait(false);
            if (resumed.IsFailure) return resumed;
        }

        return await ReorderQueueAsync(taskIds, cancellationToken).ConfigureAwait(false);
    }
}
