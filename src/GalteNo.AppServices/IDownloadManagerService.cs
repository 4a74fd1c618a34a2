using GalteNo.Common.Results;

namespace GalteNo.AppServices;

/// <summary>
/// The download queue: what the engine holds, joined with the stored tasks.
/// </summary>
public interface IDownloadManagerService
{
    Task<IReadOnlyList<DownloadTaskView>> GetAllAsync(CancellationToken cancellationToken = default);

    Task<Result> PauseAsync(Guid taskId, CancellationToken cancellationToken = default);

    Task<Result> ResumeAsync(Guid taskId, CancellationToken cancellationToken = default);

    Task<Result> RemoveAsync(Guid taskId, CancellationToken cancellationToken = default);

    Task<Result> DeleteFilesAsync(IReadOnlyList<Guid> taskIds, CancellationToken cancellationToken = default);

    Task<Result> SetSpeedLimitAsync(Guid taskId, int speedLimitKbps, CancellationToken cancellationToken = default);

    /// <summary>Bytes the engine has written to disk, when it reports them.</summary>
    long? GetDiskWrittenBytes();

    Task<Result> ReorderQueueAsync(IReadOnlyList<Guid> orderedTaskIds, CancellationToken cancellationToken = default);

    Task<Result> SetHiddenAsync(IReadOnlyList<Guid> taskIds, bool hidden, CancellationToken cancellationToken = default);

    Task<Result> MoveInQueueAsync(Guid taskId, int delta, CancellationToken cancellationToken = default);

    Task<Result> ChangeDestinationAsync(Guid taskId, string newRootFolder, CancellationToken cancellationToken = default);

    Task<Result> SetAutoInstallOverrideAsync(Guid taskId, bool? autoInstallOverride, CancellationToken cancellationToken = default);

    /// <summary>Starts these tasks ahead of the rest of the queue.</summary>
    Task<Result> DownloadNowAsync(IReadOnlyList<Guid> taskIds, CancellationToken cancellationToken = default);
}
