/*
 * Contract for a download engine: each async call reports success or failure through a Result, and
 * the per-download calls take a string gid.
 */
using GalteNo.Common.Results;

namespace GalteNo.Download;

public interface IDownloadEngine
{
    Task<Result> EnsureReadyAsync(CancellationToken cancellationToken = default);

    /// <summary>
    /// On success, yields the gid string that the per-download calls below take.
    /// </summary>
    Task<Result<string>> AddDownloadAsync(
        string url,
        string destinationDirectory,
        string fileName,
        CancellationToken cancellationToken = default);

    Task<Result> PauseAsync(string gid, CancellationToken cancellationToken = default);
    Task<Result> ResumeAsync(string gid, CancellationToken cancellationToken = default);
    Task<Result> RemoveAsync(string gid, CancellationToken cancellationToken = default);

    Task<Result<DownloadEngineStatus>> GetStatusAsync(string gid, CancellationToken cancellationToken = default);

    Task<Result<IReadOnlyList<BatchStatusResult>>> GetStatusBatchAsync(
        IReadOnlyList<string> gids,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Takes no gid and sets engine-wide limits, unlike SetSpeedLimitAsync, which targets one
    /// download.
    /// </summary>
    Task<Result> UpdateGlobalOptionsAsync(int maxConcurrentDownloads, int speedLimitKbps, CancellationToken cancellationToken = default);
    Task<Result> SetSpeedLimitAsync(string gid, int speedLimitKbps, CancellationToken cancellationToken = default);
    Task<Result> ChangePositionAsync(string gid, int pos, string how, CancellationToken cancellationToken = default);
    Task<Result<DownloadQueueSnapshot>> GetQueueAsync(CancellationToken cancellationToken = default);
    /// <summary>
    /// Synchronous and nullable, so callers must handle a missing value.
    /// </summary>
    long? GetDiskWrittenBytes();
}
