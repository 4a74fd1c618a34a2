namespace GalteNo.Download;

/// <summary>
/// 表示一组下载任务当前在下载引擎中的活跃队列与等待队列。
/// </summary>
public sealed record DownloadQueueSnapshot(IReadOnlyList<string> Active, IReadOnlyList<string> Waiting);

/// <summary>
/// 表示单个下载任务在下载引擎中的即时状态与进度。
/// </summary>
public sealed record DownloadEngineStatus(
    string Gid,
    string State,
    long TotalBytes,
    long CompletedBytes,
    long DownloadSpeedBytesPerSecond,
    string? ErrorMessage);

/// <summary>
/// 表示批量状态查询中单个下载任务的结果，可能包含状态快照或错误信息。
/// </summary>
public sealed record BatchStatusResult(
    string Gid,
    DownloadEngineStatus? Status,
    string? ErrorMessage);
