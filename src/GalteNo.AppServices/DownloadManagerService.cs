/*
 * Keeps stored download tasks in step with the aria2-backed download engine and carries out the
 * user's actions on them. Each action loads the task list from the repository and, before sending
 * any engine command, awaits EnsureReadyAsync. It then either sends the command for the task's
 * stored gid or re-adds the download and stores the new gid. GetAllAsync is the polling path: it
 * merges live engine status into the stored records, writes changes back, marks tasks the engine
 * no longer reports as Interrupted, and raises error and group-complete notifications. Status is a
 * plain string shared by every method: "Queued", "Active", "Paused", "Complete", "Error",
 * "Removed", "Interrupted" or "Unknown".
 */
using Microsoft.Extensions.Logging;
using System.Runtime.Versioning;
using GalteNo.AppServices.Messages;
using GalteNo.Common.Results;
using GalteNo.Domain.Downloads;
using GalteNo.Download;
using GalteNo.Installation;
using GalteNo.Storage;

namespace GalteNo.AppServices;

[SupportedOSPlatform("windows")]
internal sealed partial class DownloadManagerService : IDownloadManagerService
{
    private readonly IDownloadTaskRepository _repository;
    private readonly IDownloadEngine _engine;
    private readonly INotificationService _notificationService;
    private readonly IAppMessenger _messenger;
    private readonly ILogger<DownloadManagerService> _logger;

    public DownloadManagerService(
        IDownloadTaskRepository repository,
        IDownloadEngine engine,
        INotificationService notificationService,
        IAppMessenger messenger,
        ILogger<DownloadManagerService> logger)
    {
        _repository = repository;
        _engine = engine;
        _notificationService = notificationService;
        _messenger = messenger;
        _logger = logger;
    }

    /// <summary>
    /// Returns one view per stored task, in repository order. Only tasks that have a gid and a
    /// pollable status are queried live; every other task is mapped from its stored values.
    /// </summary>
    public async Task<IReadOnlyList<DownloadTaskView>> GetAllAsync(CancellationToken cancellationToken = default)
    {
        var all = await _repository.GetAllAsync(cancellationToken).ConfigureAwait(false);
        // A "Paused" or "Active" task with a gid qualifies here. A "Complete" task, an
        // "Interrupted" task or a task without a gid does not.
        var pollable = all.Where(t => t.Aria2Gid is not null && IsPollable(t.Status)).ToList();

        // Not running: fall back to mapping the last-known repository values.
        if (pollable.Count == 0)
        {
            return all.Select(t => ToView(t, null)).ToList();
        }

        // If the engine can't be made ready, live polling is skipped entirely and nothing is
        // written, so no task is marked Interrupted.
        var readyResult = await _engine.EnsureReadyAsync(cancellationToken).ConfigureAwait(false);
        if (readyResult.IsFailure)
        {
            return all.Select(t => ToView(t, null)).ToList();
        }

        var gids = pollable.Select(t => t.Aria2Gid!).ToList();
        var batchResult = await _engine.GetStatusBatchAsync(gids, cancellationToken).ConfigureAwait(false);
        if (batchResult.IsFailure)
        {
            // A failed batch shows every task from the repository as-is and writes nothing back,
            // so no task is marked interrupted.
            return all.Select(t => ToView(t, null)).ToList();
        }

        // Only gids present in a successful batch reach this map.
        var statusByGid = batchResult.IsSuccess
            ? batchResult.Value.ToDictionary(r => r.Gid)
            : new Dictionary<string, BatchStatusResult>();

        // Queue position: aria2 doesn't include waitingPosition in tellActive/tellWaiting/tellStopped
        // responses, so it must be fetched separately. Failure here is non-fatal — the UI simply omits the badge.
        var queueResult = await _engine.GetQueueAsync(cancellationToken).ConfigureAwait(false);
        // Positions are 1-based across active gids first, then waiting ones. For example, Active
        // [a] and Waiting [b, c] give a=1, b=2 and c=3. A gid listed twice keeps its later
        // position.
        var queuePositionByGid = new Dictionary<string, int>();
        if (queueResult.IsSuccess)
        {
            var position = 1;
            foreach (var gid in queueResult.Value.Active.Concat(queueResult.Value.Waiting))
            {
                queuePositionByGid[gid] = position++;
            }
        }

        var views = new List<DownloadTaskView>(all.Count);
        // Holds "ContentId|BoxTitle" keys for the tasks that moved into Complete during this poll.
        var completedGroups = new HashSet<string>();

        foreach (var task in all)
        {
            if (task.Aria2Gid is null || !IsPollable(task.Status))
            {
                views.Add(ToView(task, null));
                continue;
            }

            // A gid that is missing from the batch or has a null status counts as lost by the
            // engine. Once the task is persisted as Interrupted, IsPollable excludes it, so later
            // polls stop querying it. It only returns to the engine when ResumeAsync re-adds it.
            if (!statusByGid.TryGetValue(task.Aria2Gid, out var live) || live.Status is null)
            {
                var marked = task with { Status = "Interrupted" };
                await _repository.UpdateAsync(marked, cancellationToken).ConfigureAwait(false);
                views.Add(ToView(marked, null));
                continue;
            }

            var liveStatus = live.Status;
            var newStatus = MapState(liveStatus.State);
            var refreshed = task;
            // The record is written back only when the status or either byte count differs, so
            // unchanged tasks cause no repository write on a poll.
            if (newStatus != task.Status || liveStatus.TotalBytes != task.TotalBytes || liveStatus.CompletedBytes != task.CompletedBytes)
            {
                refreshed = task with
                {
                    Status = newStatus,
                    TotalBytes = liveStatus.TotalBytes,
                    CompletedBytes = liveStatus.CompletedBytes
                };
                await _repository.UpdateAsync(refreshed, cancellationToken).ConfigureAwait(false);

                // Notifications depend on a transition from the stored status. A task already
                // stored as Complete or Error is not pollable, so it doesn't notify again on later
                // polls.
                if (newStatus != task.Status)
                {
                    if (newStatus == "Complete") completedGroups.Add(GroupKey(task.ContentId, task.BoxTitle));
                    else if (newStatus == "Error") _notificationService.ShowDownloadError(task.ContentTitle, task.PartTitle, liveStatus.ErrorMessage ?? "خطای نامشخص");
                }
            }

            // Only live tasks found in the queue map get a queue position; every other view keeps
            // the value ToView sets.
            views.Add(ToView(refreshed, liveStatus) with { QueuePosition = queuePositionByGid.TryGetValue(task.Aria2Gid!, out var pos) ? pos : null });
        }

        // Fire group-complete events after the task loop so all DB updates are committed first.
        foreach (var groupKey in completedGroups)
        {
            // The group is checked against all views, including tasks that weren't polled. For
            // example, a box with three parts where two just completed and one is still Active
            // raises nothing; the notification fires on the poll where the last part completes.
            var groupTasks = views.Where(v => GroupKey(v.ContentId, v.BoxTitle) == groupKey).ToList();
            if (groupTasks.Count == 0) continue;
            if (!groupTasks.All(v => v.Status == "Complete")) continue;
            var first = groupTasks[0];
            _notificationService.ShowDownloadComplete(first.ContentTitle, first.BoxTitle, first.ContentId);
            _messenger.Publish(new DownloadCompletedMessage(first.ContentId, first.ContentTitle));
        }

        return views;
    }

    /// <summary>
    /// Requires a gid, so a task that was never queued fails with Download.NotFound. The engine's
    /// result is returned as is, and the stored status is not touched; the next GetAllAsync picks
    /// up "paused" from the engine.
    /// </summary>
    public async Task<Result> PauseAsync(Guid taskId, CancellationToken cancellationToken = default)
    {
        var task = await FindAsync(taskId, cancellationToken).ConfigureAwait(false);
        if (task?.Aria2Gid is null) return Result.Failure(new Error("Download.NotFound", "این دانلود پیدا نشد یا هنوز در صف قرار نگرفته."));

        var readyResult = await _engine.EnsureReadyAsync(cancellationToken).ConfigureAwait(false);
        if (readyResult.IsFailure) return readyResult;

        return await _engine.PauseAsync(task.Aria2Gid, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// A cheap unpause is tried first, and only for a Paused task that has a gid. In any other
    /// case, or if the unpause fails, the download is re-added from the stored Url, directory and
    /// file name, and the new gid is stored with status Queued.
    /// </summary>
    public async Task<Result> ResumeAsync(Guid taskId, CancellationToken cancellationToken = default)
    {
        var task = await FindAsync(taskId, cancellationToken).ConfigureAwait(false);
        if (task is null) return Result.Failure(new Error("Download.NotFound", "این دانلود پیدا نشد."));

        var readyResult = await _engine.EnsureReadyAsync(cancellationToken).ConfigureAwait(false);
        if (readyResult.IsFailure) return readyResult;

        // Hot path: aria2 gid still in its in-memory session (task is paused).
        if (task.Aria2Gid is not null && task.Status == "Paused")
        {
            var unpause = await _engine.ResumeAsync(task.Aria2Gid, cancellationToken).ConfigureAwait(false);
            if (unpause.IsSuccess) return Result.Success();
            // Gid was pruned — fall through to re-add from stored URL.
        }

        // Captured before the record is replaced. RetryCount grows only when resuming from Error:
        // a task in Error with RetryCount 2 becomes 3, while an Interrupted task stays at 2.
        var wasError = task.Status == "Error";

        var addResult = await _engine.AddDownloadAsync(task.Url, task.DestinationDirectory, task.FileName, cancellationToken).ConfigureAwait(false);
        // When the add fails, the stored record is left unchanged, with its old gid and status.
        if (addResult.IsFailure) return Result.Failure(addResult.Error);

        var updated = task with { Aria2Gid = addResult.Value, Status = "Queued", RetryCount = wasError ? task.RetryCount + 1 : task.RetryCount };
        await _repository.UpdateAsync(updated, cancellationToken).ConfigureAwait(false);
        return Result.Success();
    }

    /// <summary>
    /// Engine removal is attempted only for a pollable task with a gid and a ready engine, and its
    /// result is ignored. The repository row is deleted whether or not the engine call ran or
    /// succeeded.
    /// </summary>
    public async Task<Result> RemoveAsync(Guid taskId, CancellationToken cancellationToken = default)
    {
        var task = await FindAsync(taskId, cancellationToken).ConfigureAwait(false);
        if (task is null) return Result.Failure(new Error("Download.NotFound", "این دانلود پیدا نشد."));

        if (task.Aria2Gid is not null && IsPollable(task.Status))
        {
            var readyResult = await _engine.EnsureReadyAsync(cancellationToken).ConfigureAwait(false);
            if (readyResult.IsSuccess) await _engine.RemoveAsync(task.Aria2Gid, cancellationToken).ConfigureAwait(false);
        }

        await _repository.DeleteAsync(taskId, cancellationToken).ConfigureAwait(false);
        return Result.Success();
    }

    /// <summary>
    /// Always returns Success: each RemoveAsync result is ignored, and the directory deletion goes
    /// through SafeDirectoryDeleter.TryDeleteRecursive.
    /// </summary>
    public async Task<Result> DeleteFilesAsync(IReadOnlyList<Guid> taskIds, CancellationToken cancellationToken = default)
    {
        if (taskIds.Count == 0) return Result.Success();

        var all = await _repository.GetAllAsync(cancellationToken).ConfigureAwait(false);
        // Read before the loop because RemoveAsync deletes the rows. It is the directory of the
        // first task in repository order whose id is in the list.
        var destinationDirectory = all.FirstOrDefault(t => taskIds.Contains(t.Id))?.DestinationDirectory;

        foreach (var id in taskIds)
        {
            await RemoveAsync(id, cancellationToken).ConfigureAwait(false);
        }

        if (destinationDirectory is not null)
        {
            SafeDirectoryDeleter.TryDeleteRecursive(destinationDirectory, _logger);
        }

        return Result.Success();
    }

    /// <summary>
    /// Loads every task and scans them in order; returns null when no task has the id.
    /// </summary>
    private async Task<DownloadTaskInfo?> FindAsync(Guid taskId, CancellationToken cancellationToken)
    {
        var all = await _repository.GetAllAsync(cancellationToken).ConfigureAwait(false);
        return all.FirstOrDefault(t => t.Id == taskId);
    }

    /// <summary>
    /// The kbps value goes to the engine unchanged; nothing is validated here.
    /// </summary>
    public async Task<Result> SetSpeedLimitAsync(Guid taskId, int speedLimitKbps, CancellationToken cancellationToken = default)
    {
        var task = await FindAsync(taskId, cancellationToken).ConfigureAwait(false);
        if (task?.Aria2Gid is null) return Result.Failure(new Error("Download.NotFound", "این دانلود پیدا نشد یا هنوز در صف قرار نگرفته."));

        var readyResult = await _engine.EnsureReadyAsync(cancellationToken).ConfigureAwait(false);
        if (readyResult.IsFailure) return readyResult;

        return await _engine.SetSpeedLimitAsync(task.Aria2Gid, speedLimitKbps, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Passes the engine's value straight through, including null.
    /// </summary>
    public long? GetDiskWrittenBytes() => _engine.GetDiskWrittenBytes();

    /// <summary>
    /// Sets absolute positions 0, 1, 2 and so on with POS_SET, following the given order. Unknown
    /// ids, tasks without a gid and gids that aren't waiting are skipped without using up an index.
    /// For example, ids [A, B, C] where B is active give A→0 and C→1. The first failing change
    /// stops the loop, and earlier moves stay applied.
    /// </summary>
    public async Task<Result> ReorderQueueAsync(IReadOnlyList<Guid> orderedTaskIds, CancellationToken cancellationToken = default)
    {
        var readyResult = await _engine.EnsureReadyAsync(cancellationToken).ConfigureAwait(false);
        if (readyResult.IsFailure) return readyResult;

        var all = await _repository.GetAllAsync(cancellationToken).ConfigureAwait(false);
        var tasks = all.ToDictionary(t => t.Id);
        var queueResult = await _engine.GetQueueAsync(cancellationToken).ConfigureAwait(false);
        if (queueResult.IsFailure) return Result.Failure(queueResult.Error);
        var waiting = queueResult.Value.Waiting.ToHashSet(StringComparer.Ordinal);

        // Only tasks whose GIDs are currently waiting in the engine's queue are repositioned.
        var index = 0;
        foreach (var taskId in orderedTaskIds)
        {
            if (!tasks.TryGetValue(taskId, out var task) || task.Aria2Gid is null || !waiting.Contains(task.Aria2Gid))
                continue;

            var changeResult = await _engine.ChangePositionAsync(task.Aria2Gid, index, "POS_SET", cancellationToken).ConfigureAwait(false);
            if (changeResult.IsFailure) return changeResult;
            index++;
        }

        return Result.Success();
    }

    /// <summary>
    /// Only Complete tasks whose flag differs from the requested value are written. Unknown ids are
    /// ignored, and the result is always Success.
    /// </summary>
    public async Task<Result> SetHiddenAsync(IReadOnlyList<Guid> taskIds, bool hidden, CancellationToken cancellationToken = default)
    {
        var all = await _repository.GetAllAsync(cancellationToken).ConfigureAwait(false);
        foreach (var task in all.Where(t => taskIds.Contains(t.Id) && t.Status == "Complete" && t.HiddenFromList != hidden))
            await _repository.UpdateAsync(task with { HiddenFromList = hidden }, cancellationToken).ConfigureAwait(false);
        return Result.Success();
    }

    /// <summary>
    /// The delta is relative to the gid's current position (POS_CUR); for example, -1 asks to move
    /// the task one place earlier.
    /// </summary>
    public async Task<Result> MoveInQueueAsync(Guid taskId, int delta, CancellationToken cancellationToken = default)
    {
        var task = await FindAsync(taskId, cancellationToken).ConfigureAwait(false);
        if (task?.Aria2Gid is null)
            return Result.Failure(new Error("Download.NotFound", "این دانلود پیدا نشد یا هنوز در صف قرار نگرفته."));

        var readyResult = await _engine.EnsureReadyAsync(cancellationToken).ConfigureAwait(false);
        if (readyResult.IsFailure) return readyResult;

        return await _engine.ChangePositionAsync(task.Aria2Gid, delta, "POS_CUR", cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Allowed only while CompletedBytes is 0. Any old gid is removed from the engine with its
    /// result ignored. The download is then re-added under a directory resolved from the new root
    /// plus the content and box titles, and stored as Queued with its new gid. If the add fails,
    /// the stored record keeps its old gid and directory.
    /// </summary>
    public async Task<Result> ChangeDestinationAsync(Guid taskId, string newRootFolder, CancellationToken cancellationToken = default)
    {
        var task = await FindAsync(taskId, cancellationToken).ConfigureAwait(false);
        if (task is null) return Result.Failure(new Error("Download.NotFound", "این دانلود پیدا نشد."));
        if (task.CompletedBytes > 0) return Result.Failure(new Error("Download.AlreadyStarted", "این دانلود پیشرفت داشته و مسیرش قابل تغییر نیست — برای تغییر مسیر، ابتدا آن را حذف کرده و دوباره شروع کنید."));

        var readyResult = await _engine.EnsureReadyAsync(cancellationToken).ConfigureAwait(false);
        if (readyResult.IsFailure) return readyResult;

        if (task.Aria2Gid is not null) await _engine.RemoveAsync(task.Aria2Gid, cancellationToken).ConfigureAwait(false);

        var newDestinationDirectory = DownloadPathResolver.ResolveBoxDirectory(newRootFolder, task.ContentTitle, task.BoxTitle);
        var addResult = await _engine.AddDownloadAsync(task.Url, newDestinationDirectory, task.FileName, cancellationToken).ConfigureAwait(false);
        if (addResult.IsFailure) return Result.Failure(addResult.Error);

        var updated = task with { Aria2Gid = addResult.Value, DestinationDirectory = newDestinationDirectory, Status = "Queued" };
        await _repository.UpdateAsync(updated, cancellationToken).ConfigureAwait(false);
        return Result.Success();
    }

    /// <summary>
    /// Only the stored record changes; no engine call is made, and null is stored as given.
    /// </summary>
    public async Task<Result> SetAutoInstallOverrideAsync(Guid taskId, bool? autoInstallOverride, CancellationToken cancellationToken = default)
    {
        var task = await FindAsync(taskId, cancellationToken).ConfigureAwait(false);
        if (task is null) return Result.Failure(new Error("Download.NotFound", "این دانلود پیدا نشد."));

        var updated = task with { AutoInstallOverride = autoInstallOverride };
        await _repository.UpdateAsync(updated, cancellationToken).ConfigureAwait(false);
        return Result.Success();
    }

    /// <summary>
    /// For example, content 42 and box "Main" give "42|Main".
    /// </summary>
    private static string GroupKey(int contentId, string boxTitle) => $"{contentId}|{boxTitle}";

    /// <summary>
    /// "Interrupted" is not terminal here, but IsPollable still excludes it.
    /// </summary>
    private static bool IsTerminal(string status) => status is "Complete" or "Error" or "Removed";
    static bool IsPollable(string status) => !IsTerminal(status) && status != "Interrupted";

    /// <summary>
    /// Converts aria2's lowercase state names into this service's status strings. Any other value
    /// becomes "Unknown", which IsPollable accepts, so that task keeps being polled.
    /// </summary>
    private static string MapState(string aria2State) => aria2State switch
    {
        "active" => "Active",
        "waiting" => "Queued",
        "paused" => "Paused",
        "complete" => "Complete",
        "error" => "Error",
        "removed" => "Removed",
        _ => "Unknown"
    };

    /// <summary>
    /// Live values replace the stored byte counts. Speed is 0 and the error message is null
    /// whenever there is no live status, so an Error task mapped from stored values shows no
    /// message.
    /// </summary>
    private static DownloadTaskView ToView(DownloadTaskInfo task, DownloadEngineStatus? liveStatus) => new(
        task.Id,
        task.ContentId,
        task.ContentTitle,
        task.BoxTitle,
        task.PartTitle,
        task.FileName,
        task.Status,
        liveStatus?.TotalBytes ?? task.TotalBytes,
        liveStatus?.CompletedBytes ?? task.CompletedBytes,
        liveStatus?.DownloadSpeedBytesPerSecond ?? 0,
        liveStatus?.ErrorMessage,
        task.RetryCount,
        task.CoverImageUrl,
        task.DestinationDirectory,
        task.AutoInstallOverride,
        task.InstallSource,
        task.CreatedAtUtc,
        task.HiddenFromList,
        null);
}
