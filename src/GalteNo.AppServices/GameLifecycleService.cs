/*
 * Carries a downloaded game box from its archive parts to an installed, launchable game, and
 * stores an InstallationOperation record with a string state at each step. Runs start from a
 * DownloadCompletedMessage subscription or from public calls such as start, retry, backup install
 * and install from download. Each run passes through RunCancellableAsync and RunGuardedAsync,
 * which register a per-operation cancellation source and hold a single-permit semaphore, so one
 * pipeline runs at a time. The pipeline validates parts, checks disk space, prepares
 * prerequisites, extracts, finds an installer (mounting disc images if needed), runs it, verifies
 * the folder, finds the executable and finalizes. The stored states decide which retry the public
 * methods accept.
 */
using System.Collections.Concurrent;
using System.Runtime.Versioning;
using Microsoft.Extensions.Logging;
using GalteNo.Common.Results;
using GalteNo.AppServices.Messages;
using GalteNo.Domain.Content;
using GalteNo.Domain.Downloads;
using GalteNo.Domain.Enums;
using GalteNo.Domain.Installation;
using GalteNo.Domain.Settings;
using GalteNo.Storage;
using GalteNo.Installation;

namespace GalteNo.AppServices;

/// <summary>
/// Marks the whole service as Windows-only, so platform analyzers flag calls to it from code that
/// is not guarded for Windows.
/// </summary>
[SupportedOSPlatform("windows")]
internal sealed class GameLifecycleService : IGameLifecycleService, IDisposable
{
    private readonly IAppMessenger _messenger;
    private readonly IDownloadTaskRepository _downloadTaskRepository;
    private readonly IContentDetailCacheRepository _contentDetailCacheRepository;
    private readonly IInstallationOperationRepository _operationRepository;
    private readonly IInstalledGameRepository _installedGameRepository;
    private readonly ISettingsService _settingsService;
    private readonly IDiskSpaceService _diskSpaceService;
    private readonly IArchiveService _archiveService;
    private readonly IInstallerDetectionService _installerDetectionService;
    private readonly IInstallerEngine _installerEngine;
    private readonly IIsoMountService _isoMountService;
    private readonly IExecutableDiscoveryService _executableDiscoveryService;
    private readonly IDesktopShortcutService _desktopShortcutService;
    private readonly IInstallerShortcutCleaner _installerShortcutCleaner;
    private readonly IShortcutPreferenceService _shortcutPreferences;
    private readonly IPrerequisiteDetectionService _prerequisiteDetectionService;
    private readonly INotificationService _notificationService;
    private readonly ILogger<GameLifecycleService> _logger;
    /// <summary>
    /// Single permit. RunGuardedAsync waits on it before any pipeline work, so two operations never
    /// install at once. A second run queues until the first releases the permit in its finally
    /// block.
    /// </summary>
    private readonly SemaphoreSlim _installSemaphore = new(1, 1);
    /// <summary>
    /// Install root chosen by the caller of InstallFromDownloadAsync, keyed by operation id. It is
    /// held only in memory, so InstallRootFor falls back to settings for any operation whose entry
    /// was never set during this instance's lifetime.
    /// </summary>
    private readonly ConcurrentDictionary<Guid, string> _installRootOverrides = new();
    /// <summary>
    /// Latest progress text per operation. SetDetail writes it from the prerequisite and installer
    /// progress callbacks, and GetLiveDetail reads it. TransitionAsync clears an entry at each
    /// state change, so old text never shows under a new state.
    /// </summary>
    private readonly ConcurrentDictionary<Guid, string> _liveDetail = new();
    /// <summary>
    /// Number of installer-created shortcuts removed during RunInstallerAsync, keyed by operation
    /// id. FinalizeInstalledAsync removes the entry and shows an extra notice when one exists.
    /// </summary>
    private readonly ConcurrentDictionary<Guid, int> _replacedShortcuts = new();
    /// <summary>
    /// Cancellation source of the run currently registered for each operation, so that CancelAsync
    /// can stop it. RunCancellableAsync adds and removes the entries.
    /// </summary>
    private readonly ConcurrentDictionary<Guid, CancellationTokenSource> _runCancellations = new();

    public GameLifecycleService(IAppMessenger messenger, IDownloadTaskRepository downloadTaskRepository,
        IContentDetailCacheRepository contentDetailCacheRepository, IInstallationOperationRepository operationRepository,
        IInstalledGameRepository installedGameRepository, ISettingsService settingsService, IDiskSpaceService diskSpaceService,
        IArchiveService archiveService, IInstallerDetectionService installerDetectionService, IInstallerEngine installerEngine,
        IIsoMountService isoMountService, IExecutableDiscoveryService executableDiscoveryService,
        IDesktopShortcutService desktopShortcutService, IInstallerShortcutCleaner installerShortcutCleaner,
        IShortcutPreferenceService shortcutPreferences,
        IPrerequisiteDetectionService prerequisiteDetectionService, INotificationService notificationService,
        ILogger<GameLifecycleService> logger)
    {
        _messenger = messenger;
        _downloadTaskRepository = downloadTaskRepository;
        _contentDetailCacheRepository = contentDetailCacheRepository;
        _operationRepository = operationRepository;
        _installedGameRepository = installedGameRepository;
        _settingsService = settingsService;
        _diskSpaceService = diskSpaceService;
        _archiveService = archiveService;
        _installerDetectionService = installerDetectionService;
        _installerEngine = installerEngine;
        _isoMountService = isoMountService;
        _executableDiscoveryService = executableDiscoveryService;
        _desktopShortcutService = desktopShortcutService;
        _installerShortcutCleaner = installerShortcutCleaner;
        _shortcutPreferences = shortcutPreferences;
        _prerequisiteDetectionService = prerequisiteDetectionService;
        _notificationService = notificationService;
        _logger = logger;

        // Registers for completed downloads. Each message starts HandleDownloadCompletedAsync
        // without awaiting it, and that handler may create and run an operation.
        _messenger.Subscribe<DownloadCompletedMessage>(this, OnDownloadCompleted);
    }

    /// <summary>
    /// Runs the full pipeline from the start for an existing operation record, whatever state it is
    /// in. No state check or reset happens on this path.
    /// </summary>
    public Task ResumeOperationAsync(InstallationOperation operation, CancellationToken cancellationToken = default)
        => RunOperationAsync(operation, cancellationToken);

    public Task<IReadOnlyList<InstallationOperation>> GetOperationsAsync(CancellationToken cancellationToken = default)
        => _operationRepository.GetAllAsync(cancellationToken);

    /// <summary>
    /// States from which the whole pipeline can run again from the start. FailAsync sets each of
    /// them in a step before RunInstallerAsync. For example, an operation in InsufficientDiskSpace
    /// is reset to Pending and starts again by revalidating its parts.
    /// </summary>
    private static readonly HashSet<string> FullyRetryableStates = new(StringComparer.Ordinal)
    {
        "MissingPart", "ArchiveInvalid", "InsufficientDiskSpace", "ExtractionFailed", "InstallerNotFound", "MountFailed"
    };

    /// <summary>
    /// States reached once an installer has been chosen or run. These resume at executable
    /// discovery through RetryExecutableDiscoveryAsync instead of taking a full retry.
    /// </summary>
    private static readonly HashSet<string> PostInstallStates = new(StringComparer.Ordinal)
    {
        "ManualInstallationPending", "ExecutableNotFound"
    };

    /// <summary>
    /// Full retry. Only operations in a FullyRetryableStates state are reset. Any other state fails
    /// with Installation.CannotFullyRetry, and for post-install states the message points the user
    /// to the executable re-check instead.
    /// </summary>
    public async Task<Result> RetryAsync(Guid operationId, CancellationToken cancellationToken = default)
    {
        var operation = await FindOperationAsync(operationId, cancellationToken).ConfigureAwait(false);
        if (operation == null)
        {
            return Result.Failure(new Error("Installation.OperationNotFound", "این عملیات نصب پیدا نشد."));
        }
        if (!FullyRetryableStates.Contains(operation.State))
        {
            var reason = PostInstallStates.Contains(operation.State)
                ? "نصب\u200Cکننده قبلاً اجرا شده — به\u200Cجای تلاش مجدد کامل، از «بررسی دوباره» استفاده کنید."
                : "این عملیات در وضعیتی نیست که بتوان آن را کامل از نو تلاش کرد.";
            return Result.Failure(new Error("Installation.CannotFullyRetry", reason));
        }

        // Clears the previous error and stores Pending before the run starts, so the record shows
        // the retry at once even while the run waits on the semaphore.
        var reset = operation with { State = "Pending", ErrorCode = null, ErrorMessage = null, UpdatedAtUtc = DateTime.UtcNow };
        await _operationRepository.UpdateAsync(reset, cancellationToken).ConfigureAwait(false);
        // Not awaited. The method reports success as soon as the run is started, and the outcome
        // shows up later in the persisted state and the notifications.
        _ = RunOperationAsync(reset, cancellationToken);
        return Result.Success();
    }

    /// <summary>
    /// Skips extraction and installation and resumes at executable discovery, for operations whose
    /// installer has already run or was handed to the user. Any other state fails with
    /// Installation.NotReadyForExecutableDiscovery.
    /// </summary>
    public async Task<Result> RetryExecutableDiscoveryAsync(Guid operationId, CancellationToken cancellationToken = default)
    {
        var operation = await FindOperationAsync(operationId, cancellationToken).ConfigureAwait(false);
        if (operation == null)
        {
            return Result.Failure(new Error("Installation.OperationNotFound", "این عملیات نصب پیدا نشد."));
        }
        if (!PostInstallStates.Contains(operation.State))
        {
            return Result.Failure(new Error("Installation.NotReadyForExecutableDiscovery",
                "این عملیات هنوز به مرحله\u200Cی نصب نرسیده — از «تلاش مجدد» استفاده کنید."));
        }

        // The record is stored as DetectingExecutable here. DiscoverExecutableAsync then
        // transitions to that same state again and continues from there.
        var reset = operation with { State = "DetectingExecutable", ErrorCode = null, ErrorMessage = null, UpdatedAtUtc = DateTime.UtcNow };
        await _operationRepository.UpdateAsync(reset, cancellationToken).ConfigureAwait(false);
        _ = RunFromExecutableDiscoveryAsync(reset, cancellationToken);
        return Result.Success();
    }

    /// <summary>
    /// Stops a running pipeline if one is registered, then deletes the operation record. This also
    /// dismisses a failed or waiting operation. Only Installed operations are refused.
    /// </summary>
    public async Task<Result> CancelAsync(Guid operationId, CancellationToken cancellationToken = default)
    {
        var operation = await FindOperationAsync(operationId, cancellationToken).ConfigureAwait(false);
        if (operation == null)
        {
            return Result.Failure(new Error("Installation.OperationNotFound", "این عملیات نصب پیدا نشد."));
        }
        if (operation.State == "Installed")
        {
            return Result.Failure(new Error("Installation.AlreadyInstalled", "این بازی از قبل نصب شده — قابل لغو نیست."));
        }

        // Removing the entry before cancelling means a second CancelAsync finds nothing to cancel.
        // The run may finish and dispose its source between the removal and Cancel, which is why
        // ObjectDisposedException is swallowed.
        if (_runCancellations.TryRemove(operationId, out var run))
        {
            try { run.Cancel(); } catch (ObjectDisposedException) { }
        }
        // The record is deleted without waiting for the cancelled run to stop.
        await _operationRepository.DeleteAsync(operationId, cancellationToken).ConfigureAwait(false);
        _logger.LogInformation("Installation operation {Id} ({ContentTitle} / {BoxTitle}) cancelled/dismissed by the user.",
            operation.Id, operation.ContentTitle, operation.BoxTitle);
        return Result.Success();
    }

    /// <summary>
    /// States from which StartInstallAsync may start the pipeline. ProcessCompletedBoxAsync creates
    /// WaitingForInstall when automatic install is off.
    /// </summary>
    private static readonly HashSet<string> ManuallyStartableStates = new(StringComparer.Ordinal)
    {
        "WaitingForInstall", "ReadyForManualInstall"
    };

    public async Task<Result> StartInstallAsync(Guid operationId, CancellationToken cancellationToken = default)
    {
        var operation = await FindOperationAsync(operationId, cancellationToken).ConfigureAwait(false);
        if (operation == null)
        {
            return Result.Failure(new Error("Installation.OperationNotFound", "این عملیات نصب پیدا نشد."));
        }
        if (!ManuallyStartableStates.Contains(operation.State))
        {
            return Result.Failure(new Error("Installation.NotWaitingForInstall",
                "این عملیات در وضعیتی نیست که بتوان آن را دستی شروع کرد."));
        }
        return await ResetAndRunAsync(operation, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Shared by the manual start, backup install and install-from-download paths. It resets the
    /// record to Pending with no error, stores it, starts the full pipeline without awaiting it,
    /// and reports success.
    /// </summary>
    private async Task<Result> ResetAndRunAsync(InstallationOperation operation, CancellationToken cancellationToken)
    {
        var updated = operation with { State = "Pending", ErrorCode = null, ErrorMessage = null, UpdatedAtUtc = DateTime.UtcNow };
        await _operationRepository.UpdateAsync(updated, cancellationToken).ConfigureAwait(false);
        _ = RunOperationAsync(updated, cancellationToken);
        return Result.Success();
    }

    /// <summary>
    /// Installs a box from backup files already on disk. The box's parts are gathered by content id
    /// and box title and checked for integrity. They are then marked Complete with InstallSource
    /// Backup, and after that an operation is created or reset and run.
    /// </summary>
    public async Task<Result> StartBackupInstallAsync(int contentId, string boxTitle, CancellationToken cancellationToken = default)
    {
        var allTasks = await _downloadTaskRepository.GetAllAsync(cancellationToken).ConfigureAwait(false);
        // Parts are ordered by PartIndex, so the first task supplies the content title and the
        // archive parts are listed in part order.
        var boxTasks = allTasks.Where(t => t.ContentId == contentId && t.BoxTitle == boxTitle)
            .OrderBy(t => t.PartIndex).ToList();
        if (boxTasks.Count == 0)
        {
            return Result.Failure(new Error("Installation.DownloadFilesNotFound",
                "فایل\u200Cهای دانلودشده برای این باکس پیدا نشدند."));
        }

        // ResolveBoxTypeAsync returns Unknown when the box has no cached entry. So a backup install
        // here requires the cached detail to mark this box as Default.
        if (await ResolveBoxTypeAsync(contentId, boxTitle, cancellationToken).ConfigureAwait(false) != DownloadBoxType.Default)
        {
            return Result.Failure(new Error("Installation.NotDefaultBox",
                "نصب از طریق فایل\u200Cهای بکاپ فقط برای باکس اصلی بازی ممکن است."));
        }

        // Each part's path is its destination directory joined with its file name, for example
        // D:\Downloads plus game.part1.rar.
        var parts = boxTasks.Select(t => new ArchivePart(t.PartTitle, Path.Combine(t.DestinationDirectory, t.FileName))).ToList();
        var validation = await _archiveService.ValidateArchiveIntegrityAsync(parts, cancellationToken).ConfigureAwait(false);
        // An integrity failure stops the method before any task record changes, so a backup that
        // fails the check is never marked Complete.
        if (validation.IsFailure)
        {
            _logger.LogWarning("Backup Install Gate B failed for content {ContentId} / box {BoxTitle}: {Message}",
                contentId, boxTitle, validation.Error.Message);
            return Result.Failure(validation.Error);
        }

        // Every part is rewritten as Complete whatever its previous status. VerifyDownloadAsync
        // and InstallFromDownloadAsync require all parts to be Complete, so they then accept this
        // box.
        foreach (var part in boxTasks)
        {
            var updated = part with { Status = "Complete", InstallSource = "Backup" };
            await _downloadTaskRepository.UpdateAsync(updated, cancellationToken).ConfigureAwait(false);
        }

        // There is one operation per content and box. An existing record is reset and rerun
        // whatever its state, unlike InstallFromDownloadAsync, which leaves a running one alone.
        var operation = await _operationRepository.GetByContentAndBoxAsync(contentId, boxTitle, cancellationToken).ConfigureAwait(false);
        if (operation == null)
        {
            operation = new InstallationOperation(Guid.NewGuid(), contentId, boxTasks[0].ContentTitle, boxTitle,
                "Pending", boxTasks.Select(t => t.Id).ToList(), DateTime.UtcNow, DateTime.UtcNow,
                null, null, null, null, null, null, null, null);
            await _operationRepository.AddAsync(operation, cancellationToken).ConfigureAwait(false);
            _ = RunOperationAsync(operation, cancellationToken);
            return Result.Success();
        }
        return await ResetAndRunAsync(operation, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Keys have the form contentId|sourceBoxTitle, so content 42 with box Main gives "42|Main".
    /// Callers must build keys the same way, because matching is ordinal and case-sensitive.
    /// </summary>
    public async Task<IReadOnlySet<string>> GetInstalledBoxKeysAsync(CancellationToken cancellationToken = default)
    {
        var installed = await _installedGameRepository.GetAllAsync(cancellationToken).ConfigureAwait(false);
        return installed.Select(g => $"{g.ContentId}|{g.SourceBoxTitle}").ToHashSet(StringComparer.Ordinal);
    }

    /// <summary>
    /// Checks on demand that a box is fully downloaded and its archive is intact, without creating
    /// or changing any operation. Missing tasks, or any part that is not Complete, fail before the
    /// archive service is called.
    /// </summary>
    public async Task<Result> VerifyDownloadAsync(int contentId, string boxTitle, CancellationToken cancellationToken = default)
    {
        var allTasks = await _downloadTaskRepository.GetAllAsync(cancellationToken).ConfigureAwait(false);
        var boxTasks = allTasks.Where(t => t.ContentId == contentId && t.BoxTitle == boxTitle)
            .OrderBy(t => t.PartIndex).ToList();
        if (boxTasks.Count == 0)
        {
            return Result.Failure(new Error("Installation.DownloadFilesNotFound", "فایل\u200Cهای دانلودشده برای این باکس پیدا نشدند."));
        }
        if (boxTasks.Any(t => t.Status != "Complete"))
        {
            return Result.Failure(new Error("Installation.DownloadNotComplete", "همه\u200Cی پارت\u200Cهای این باکس هنوز دانلود نشده\u200Cاند."));
        }

        var parts = boxTasks.Select(t => new ArchivePart(t.PartTitle, Path.Combine(t.DestinationDirectory, t.FileName))).ToList();
        return await _archiveService.ValidateArchiveIntegrityAsync(parts, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// The per-operation override comes first, then the install folder setting, then the download
    /// folder. For example, with no override and InstallFolder null the result is
    /// settings.DownloadFolder. A blank or whitespace override counts as absent.
    /// </summary>
    private string InstallRootFor(InstallationOperation operation, Domain.Settings.AppSettings settings)
    {
        return _installRootOverrides.TryGetValue(operation.Id, out var overridePath) && !string.IsNullOrWhiteSpace(overridePath)
            ? overridePath
            : settings.InstallFolder ?? settings.DownloadFolder;
    }

    /// <summary>
    /// Picks one installable box of a content and installs it. A caller-chosen root can be given,
    /// and it is remembered per operation for this instance's lifetime.
    /// </summary>
    public async Task<Result> InstallFromDownloadAsync(int contentId, string? installRoot = null, CancellationToken cancellationToken = default)
    {
        var allTasks = await _downloadTaskRepository.GetAllAsync(cancellationToken).ConfigureAwait(false);
        var contentTasks = allTasks.Where(t => t.ContentId == contentId).ToList();

        // A box counts as downloaded only when every one of its parts is Complete.
        var downloadedBoxes = contentTasks
            .GroupBy(t => t.BoxTitle)
            .Where(g => g.All(t => t.Status == "Complete"))
            .ToList();
        // The box type lookup is async, so the filter runs in a plain loop rather than inside the
        // LINQ query.
        var candidates = new List<IGrouping<string, DownloadTaskInfo>>();
        foreach (var box in downloadedBoxes)
        {
            var boxType = await ResolveBoxTypeAsync(contentId, box.Key, cancellationToken).ConfigureAwait(false);
            // Both untyped and main (Default) boxes are installable here, unlike the automatic path,
            // which starts only Default boxes.
            if (boxType is DownloadBoxType.Unknown or DownloadBoxType.Default)
            {
                candidates.Add(box);
            }
        }

        // Of the eligible boxes, take the most recently downloaded one when more than one is complete.
        var chosen = candidates.OrderByDescending(g => g.Max(t => t.CreatedAtUtc)).FirstOrDefault();
        // Null when no box is both fully downloaded and of Unknown or Default type. For example,
        // if box A has both parts Complete and box B has one of two parts Complete, only A is
        // left; if A is typed as something other than Default, the method returns this failure.
        if (chosen == null)
        {
            return Result.Failure(new Error("Installation.NoInstallableDownload",
                "فایل کامل و قابل نصبی از بازی پیدا نشد (فقط بسته\u200Cی اصلی بازی نصب می\u200Cشود و همه\u200Cی پارت\u200Cهایش باید دانلود شده باشند)."));
        }

        // Parts are put in PartIndex order, so parts[0] supplies the title and SourceTaskIds
        // follow part order.
        var parts = chosen.OrderBy(t => t.PartIndex).ToList();

        // An existing operation for the chosen box is reused. Otherwise a new Pending record is
        // added and run.
        var operation = await _operationRepository.GetByContentAndBoxAsync(contentId, chosen.Key, cancellationToken).ConfigureAwait(false);
        if (operation == null)
        {
            operation = new InstallationOperation(Guid.NewGuid(), contentId, parts[0].ContentTitle, chosen.Key, "Pending",
                parts.Select(t => t.Id).ToList(), DateTime.UtcNow, DateTime.UtcNow,
                null, null, null, null, null, null, null, null);
            await _operationRepository.AddAsync(operation, cancellationToken).ConfigureAwait(false);
            // The override is stored after AddAsync and before the run starts, so InstallRootFor
            // sees it when disk space and the install directory are worked out.
            if (!string.IsNullOrWhiteSpace(installRoot))
            {
                _installRootOverrides[operation.Id] = installRoot;
            }
            _ = RunOperationAsync(operation, cancellationToken);
            return Result.Success();
        }

        // An operation that is already queued or running is left untouched; any other state is
        // reset to Pending and the pipeline runs again.
        if (MyGamesLogic.IsInstallingState(operation.State))
        {
            // Already installing/pending — nothing to do (no duplicate run, no error message).
            return Result.Success();
        }

        // For a reused operation a new root replaces any earlier override. A blank root leaves the
        // previous override in place.
        if (!string.IsNullOrWhiteSpace(installRoot))
        {
            _installRootOverrides[operation.Id] = installRoot;
        }
        return await ResetAndRunAsync(operation, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Returns the folder of the first matching task in repository order, which is not necessarily
    /// part 1. An operation whose tasks have all been removed yields DownloadFilesNotFound.
    /// </summary>
    public async Task<Result<string>> GetDownloadDirectoryAsync(Guid operationId, CancellationToken cancellationToken = default)
    {
        var operation = await FindOperationAsync(operationId, cancellationToken).ConfigureAwait(false);
        if (operation == null)
        {
            return Result.Failure<string>(new Error("Installation.OperationNotFound", "این عملیات نصب پیدا نشد."));
        }

        var tasks = await _downloadTaskRepository.GetAllAsync(cancellationToken).ConfigureAwait(false);
        var firstPart = tasks.FirstOrDefault(t => operation.SourceTaskIds.Contains(t.Id));
        if (firstPart == null)
        {
            return Result.Failure<string>(new Error("Installation.DownloadFilesNotFound", "فایل\u200Cهای دانلودشده برای این نصب پیدا نشدند."));
        }

        return Result.Success(firstPart.DestinationDirectory);
    }

    /// <summary>
    /// Loads every operation and scans them by id. It returns null when none matches, and public
    /// callers turn that into Installation.OperationNotFound.
    /// </summary>
    private async Task<InstallationOperation?> FindOperationAsync(Guid operationId, CancellationToken cancellationToken)
    {
        var operations = await _operationRepository.GetAllAsync(cancellationToken).ConfigureAwait(false);
        return operations.FirstOrDefault(o => o.Id == operationId);
    }

    /// <summary>
    /// Disposes only the install semaphore. The messenger subscription and any per-run cancellation
    /// sources are not touched here.
    /// </summary>
    public void Dispose()
    {
        _installSemaphore.Dispose();
    }

    /// <summary>
    /// The messenger callback is synchronous, so the async handler is started and its task
    /// discarded. It runs with no cancellation token and catches its own exceptions.
    /// </summary>
    private void OnDownloadCompleted(DownloadCompletedMessage message)
    {
        _ = HandleDownloadCompletedAsync(message, CancellationToken.None);
    }

    private async Task HandleDownloadCompletedAsync(DownloadCompletedMessage message, CancellationToken cancellationToken)
    {
        try
        {
            // Groups this content's Complete parts by box title. A box shows up here once at least
            // one of its parts is Complete.
            var allTasks = await _downloadTaskRepository.GetAllAsync(cancellationToken).ConfigureAwait(false);
            var completedBoxes = allTasks
                .Where(t => t.ContentId == message.ContentId && t.Status == "Complete")
                .GroupBy(t => t.BoxTitle);

            // Boxes are processed one after another and each run is awaited, so several boxes of
            // one content go through in sequence.
            foreach (var box in completedBoxes)
            {
                await ProcessCompletedBoxAsync(message.ContentId, message.ContentTitle, box.Key, box.ToList(), cancellationToken).ConfigureAwait(false);
            }
        }
        catch (Exception ex)
        {
            // This runs fire-and-forget; log the failure so it does not go unnoticed.
            _logger.LogError(ex, "Unhandled exception handling DownloadCompletedMessage for content {ContentId} ({ExceptionType}): {Message}",
                message.ContentId, ex.GetType().Name, ex.Message);
        }
    }

    /// <summary>
    /// Decides whether a completed box starts the pipeline. Boxes that are not Default, including
    /// boxes with no cache entry, are ignored. A new operation starts as Pending or
    /// WaitingForInstall depending on ShouldAutoInstallAsync. Only a Pending record runs, so an
    /// existing operation in any other state is left as it is.
    /// </summary>
    private async Task ProcessCompletedBoxAsync(int contentId, string contentTitle, string boxTitle, IReadOnlyList<DownloadTaskInfo> parts, CancellationToken cancellationToken)
    {
        // Only the main game box starts the pipeline when its download completes.
        if (await ResolveBoxTypeAsync(contentId, boxTitle, cancellationToken).ConfigureAwait(false) != DownloadBoxType.Default)
        {
            return;
        }

        var operation = await _operationRepository.GetByContentAndBoxAsync(contentId, boxTitle, cancellationToken).ConfigureAwait(false);
        if (operation == null)
        {
            var initialState = await ShouldAutoInstallAsync(parts, cancellationToken).ConfigureAwait(false) ? "Pending" : "WaitingForInstall";
            // SourceTaskIds are stored in part order. The trailing nulls are optional fields that
            // the pipeline fills in later through PersistAsync.
            operation = new InstallationOperation(Guid.NewGuid(), contentId, contentTitle, boxTitle, initialState,
                parts.OrderBy(p => p.PartIndex).Select(p => p.Id).ToList(), DateTime.UtcNow, DateTime.UtcNow,
                null, null, null, null, null, null, null, null);
            await _operationRepository.AddAsync(operation, cancellationToken).ConfigureAwait(false);
        }

        if (operation.State != "Pending")
        {
            return;
        }

        await RunOperationAsync(operation, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// The first part's AutoInstallOverride decides when it is set; for example, false keeps the
    /// box in WaitingForInstall even when AutoInstallEnabled is true. A null override, or an empty
    /// part list, falls back to the global setting.
    /// </summary>
    private async Task<bool> ShouldAutoInstallAsync(IReadOnlyList<DownloadTaskInfo> parts, CancellationToken cancellationToken)
    {
        bool? perBox = parts.Count > 0 ? parts[0].AutoInstallOverride : null;
        if (perBox != null)
        {
            return perBox.Value;
        }

        var settings = await _settingsService.GetAsync(cancellationToken).ConfigureAwait(false);
        return settings.AutoInstallEnabled;
    }

    /// <summary>
    /// Looks the box up by exact, case-sensitive title in the cached content detail for the content
    /// id.
    /// </summary>
    private async Task<DownloadBoxType> ResolveBoxTypeAsync(int contentId, string boxTitle, CancellationToken cancellationToken)
    {
        var cached = await _contentDetailCacheRepository.GetAsync(contentId, cancellationToken).ConfigureAwait(false);
        var box = cached?.DownloadBoxes.FirstOrDefault(b => b.Title == boxTitle);
        // An unknown content id or box title counts as Unknown. ProcessCompletedBoxAsync then skips
        // it, while InstallFromDownloadAsync still treats it as installable.
        return box?.BoxType ?? DownloadBoxType.Unknown;
    }

    /// <summary>
    /// Both entry points wrap their work in RunCancellableAsync, so every run can be cancelled by
    /// operation id and is serialized by the semaphore.
    /// </summary>
    private Task RunOperationAsync(InstallationOperation operation, CancellationToken cancellationToken)
        => RunCancellableAsync(operation, ct => ExecutePipelineAsync(operation, ct), cancellationToken);

    private Task RunFromExecutableDiscoveryAsync(InstallationOperation operation, CancellationToken cancellationToken)
        => RunCancellableAsync(operation, ct => ResumeFromExecutableDiscoveryAsync(operation, ct), cancellationToken);

    /// <summary>
    /// Links the caller's token with a per-run source stored under the operation id, so either the
    /// caller or CancelAsync can cancel the run. A later run for the same id overwrites the entry.
    /// </summary>
    private async Task RunCancellableAsync(InstallationOperation operation, Func<CancellationToken, Task> work, CancellationToken cancellationToken)
    {
        using var cts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        _runCancellations[operation.Id] = cts;
        try
        {
            await RunGuardedAsync(operation, () => work(cts.Token), cts.Token).ConfigureAwait(false);
        }
        finally
        {
            // Removes the entry only while it still holds this run's source. If a newer run for
            // the same operation has registered its own source in the meantime, that entry stays.
            // The using declaration disposes the source after this block.
            _runCancellations.TryRemove(new KeyValuePair<Guid, CancellationTokenSource>(operation.Id, cts));
        }
    }

    /// <summary>
    /// Serializes runs and turns any exception from the work into a persisted failure state. This
    /// matters because callers discard the task, so no one else would observe the exception.
    /// </summary>
    private async Task RunGuardedAsync(InstallationOperation operation, Func<Task> work, CancellationToken cancellationToken)
    {
        try
        {
            // The wait can be cancelled. In that case the operation keeps whatever state was last
            // stored, and no release happens because the permit was never taken.
            await _installSemaphore.WaitAsync(cancellationToken).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Could not acquire the installation semaphore for {ContentTitle} / {BoxTitle} ({ExceptionType}): {Message}",
                operation.ContentTitle, operation.BoxTitle, ex.GetType().Name, ex.Message);
            return;
        }

        try
        {
            await work().ConfigureAwait(false);
        }
        // Last-chance guard: this runs fire-and-forget ("_ = RunOperationAsync"), where an escaped
        // exception would be unobserved and the operation would simply stop mid-state.
        // Mark it failed visibly instead, and best-effort persist.
        catch (Exception ex)
        {
            // User cancel must stay "Cancelled"; everything else is a real failure.
            var (state, errorCode, errorMessage) = ex is OperationCanceledException
                ? ("Cancelled", "Installation.Cancelled", "نصب لغو شد.")
                : ("InstallationFailed", "Installation.UnexpectedError", "خطای غیرمنتظره: " + ex.Message);
            _logger.LogError(ex, "Installation pipeline for {ContentTitle} / {BoxTitle} ended with an unhandled {ExceptionType}: {Message}",
                operation.ContentTitle, operation.BoxTitle, ex.GetType().Name, ex.Message);
            // Persisting can itself throw. The inner catch logs that, so nothing escapes the
            // discarded task.
            try
            {
                await FailAsync(operation, state, errorCode, errorMessage, cancellationToken).ConfigureAwait(false);
            }
            catch (Exception persistEx)
            {
                _logger.LogError(persistEx, "Failed to persist {State} state after {ExceptionType} ({PersistExceptionType}).",
                    state, ex.GetType().Name, persistEx.GetType().Name);
            }
        }
        finally
        {
            // Reached only after WaitAsync succeeded, because the early return above never enters
            // this try block.
            _installSemaphore.Release();
        }
    }

    /// <summary>
    /// Used by RetryExecutableDiscoveryAsync. The install directory is worked out again from the
    /// current override and settings, so changing the install folder between the install and the
    /// re-check points discovery at a different folder.
    /// </summary>
    private async Task ResumeFromExecutableDiscoveryAsync(InstallationOperation operation, CancellationToken cancellationToken)
    {
        var settings = await _settingsService.GetAsync(cancellationToken).ConfigureAwait(false);
        var target = InstallRootFor(operation, settings);
        var targetInstallDirectory = InstallPathResolver.ResolveInstallDirectory(target, operation.ContentTitle);

        // The archive parts are rebuilt only so FinalizeInstalledAsync can delete them if the
        // setting asks for it.
        var parts = await BuildArchivePartsAsync(operation, cancellationToken).ConfigureAwait(false);

        var discovery = await DiscoverExecutableAsync(operation, targetInstallDirectory, cancellationToken).ConfigureAwait(false);
        if (discovery.IsFailure)
        {
            return;
        }
        operation = discovery.Value.Operation;
        await FinalizeInstalledAsync(operation, targetInstallDirectory, discovery.Value.ExecutablePath, parts, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Each step stores its own failure state before returning a failed Result, so this method
    /// simply stops at the first failure. A successful step returns the updated record, which must
    /// replace the local variable, because each persist creates a new record with a newer
    /// UpdatedAtUtc.
    /// </summary>
    private async Task ExecutePipelineAsync(InstallationOperation operation, CancellationToken cancellationToken)
    {
        var parts = await BuildArchivePartsAsync(operation, cancellationToken).ConfigureAwait(false);

        var validationResult = await ValidateArchiveAsync(operation, parts, cancellationToken).ConfigureAwait(false);
        if (validationResult.IsFailure)
        {
            return;
        }
        operation = validationResult.Value;

        var diskSpaceResult = await CheckDiskSpaceAsync(operation, cancellationToken).ConfigureAwait(false);
        if (diskSpaceResult.IsFailure)
        {
            return;
        }
        operation = diskSpaceResult.Value;

        var prerequisiteResult = await PreparePrerequisitesAsync(operation, cancellationToken).ConfigureAwait(false);
        if (prerequisiteResult.IsFailure)
        {
            return;
        }
        operation = prerequisiteResult.Value;

        var extractionResult = await ExtractArchiveAsync(operation, parts, cancellationToken).ConfigureAwait(false);
        if (extractionResult.IsFailure)
        {
            return;
        }
        operation = extractionResult.Value;

        var detection = await DetectInstallerAsync(operation, cancellationToken).ConfigureAwait(false);
        if (detection.IsFailure)
        {
            return;
        }
        var (detectedOperation, installerCandidate) = detection.Value;
        operation = detectedOperation;

        // Pick the install directory BEFORE running the installer — the installer deploys the
        // game files straight into this directory.
        var settings = await _settingsService.GetAsync(cancellationToken).ConfigureAwait(false);
        var target = InstallRootFor(operation, settings);
        var targetInstallDirectory = InstallPathResolver.ResolveInstallDirectory(target, operation.ContentTitle);

        // The installer is given both the target directory and the extracted folder stored on the
        // operation record.
        var installation = await RunInstallerAsync(operation, installerCandidate, targetInstallDirectory, cancellationToken).ConfigureAwait(false);
        if (installation.IsFailure)
        {
            return;
        }
        operation = installation.Value;

        // Checks only that the target folder exists and is not empty.
        var verification = await VerifyInstallationAsync(operation, targetInstallDirectory, cancellationToken).ConfigureAwait(false);
        if (verification.IsFailure)
        {
            return;
        }
        operation = verification.Value;

        var discovery = await DiscoverExecutableAsync(operation, targetInstallDirectory, cancellationToken).ConfigureAwait(false);
        if (discovery.IsFailure)
        {
            return;
        }
        operation = discovery.Value.Operation;
        var executablePath = discovery.Value.ExecutablePath;

        await FinalizeInstalledAsync(operation, targetInstallDirectory, executablePath, parts, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Maps the operation's stored task ids to archive parts in PartIndex order. Ids no longer in
    /// the repository are skipped. Duplicate task ids in the repository make ToDictionary throw.
    /// </summary>
    private async Task<IReadOnlyList<ArchivePart>> BuildArchivePartsAsync(InstallationOperation operation, CancellationToken cancellationToken)
    {
        var allTasks = await _downloadTaskRepository.GetAllAsync(cancellationToken).ConfigureAwait(false);
        var tasksById = allTasks.ToDictionary(t => t.Id);
        var orderedTasks = new List<DownloadTaskInfo>();
        foreach (var taskId in operation.SourceTaskIds)
        {
            if (tasksById.TryGetValue(taskId, out var task))
            {
                orderedTasks.Add(task);
            }
        }

        return orderedTasks.OrderBy(t => t.PartIndex).Select(t => new ArchivePart(t.PartTitle, Path.Combine(t.DestinationDirectory, t.FileName))).ToList();
    }

    private async Task<Result<InstallationOperation>> ValidateArchiveAsync(InstallationOperation operation, IReadOnlyList<ArchivePart> parts, CancellationToken cancellationToken)
    {
        operation = await TransitionAsync(operation, "ValidatingArchive", cancellationToken).ConfigureAwait(false);

        // Any parts failure is stored as MissingPart whatever its error code, and
        // FullyRetryableStates allows that state to be retried.
        var validation = await _archiveService.ValidatePartsAsync(parts, cancellationToken).ConfigureAwait(false);
        if (validation.IsFailure)
        {
            operation = await FailAsync(operation, "MissingPart", validation.Error.Code, validation.Error.Message, cancellationToken).ConfigureAwait(false);
            return Result.Failure<InstallationOperation>(validation.Error);
        }

        return Result.Success(operation);
    }

    /// <summary>
    /// Compares the free space on the install root's drive with an estimate based on the box size
    /// from the cached detail. Missing cache data gives a size of 0 MB, so the estimate then rests
    /// on the disk space service alone.
    /// </summary>
    private async Task<Result<InstallationOperation>> CheckDiskSpaceAsync(InstallationOperation operation, CancellationToken cancellationToken)
    {
        var settings = await _settingsService.GetAsync(cancellationToken).ConfigureAwait(false);
        var target = InstallRootFor(operation, settings);

        var cached = await _contentDetailCacheRepository.GetAsync(operation.ContentId, cancellationToken).ConfigureAwait(false);
        var box = cached?.DownloadBoxes.FirstOrDefault(b => b.Title == operation.BoxTitle);
        if (box == null)
        {
            _logger.LogWarning(
                "No cached ContentDetail/DownloadBox found for content {ContentId} / box {BoxTitle} — disk space estimate may be inaccurate.",
                operation.ContentId, operation.BoxTitle);
        }
        var archiveSizeMb = box?.TotalSizeMb ?? 0;

        // The scenario follows the archive deletion setting, so deleting archives after extraction
        // and keeping both are estimated differently.
        var scenario = settings.DeleteArchivesAfterExtraction ? DiskSpaceScenario.DownloadExtractThenDeleteRar : DiskSpaceScenario.DownloadThenExtractKeepBoth;
        var requirement = _diskSpaceService.EstimateRequirement(scenario, archiveSizeMb, null);
        var freeMb = _diskSpaceService.GetFreeSpaceMb(target);
        // For example, 3,000 MB free against 5,000 MB required fails with about 2000 MB missing in
        // the stored message. The {missingMb:0} format shows no decimals.
        if (freeMb < requirement.RequiredMb)
        {
            var missingMb = requirement.RequiredMb - freeMb;
            operation = await FailAsync(operation, "InsufficientDiskSpace", "Installation.InsufficientDiskSpace", $"فضای دیسک کافی نیست — حدود {missingMb:0} مگابایت بیشتر لازم است.", cancellationToken).ConfigureAwait(false);
            return Result.Failure<InstallationOperation>(new Error("Installation.InsufficientDiskSpace", "فضای دیسک کافی نیست."));
        }

        return Result.Success(operation);
    }

    private async Task<Result<InstallationOperation>> PreparePrerequisitesAsync(InstallationOperation operation, CancellationToken cancellationToken)
    {
        // Installs any missing Visual C++/DirectX prerequisites before extraction; a failure here
        // is only logged and does not stop the installation.
        operation = await TransitionAsync(operation, "PreparingPrerequisites", cancellationToken).ConfigureAwait(false);
        SetDetail(operation.Id, "در حال بررسی پیش\u200Cنیازهای بازی (Visual C++ و DirectX)…");
        // An install is attempted only when something is reported missing. Its progress text goes
        // to the live detail for this operation.
        if (!_prerequisiteDetectionService.GetStatus().AllInstalled)
        {
            // The id is copied to a local so the progress callback captures only the Guid, not the
            // operation variable.
            var operationId = operation.Id;
            var prerequisiteResult = await _prerequisiteDetectionService.InstallMissingAsync(
                new Progress<string>(text => SetDetail(operationId, text)), cancellationToken).ConfigureAwait(false);
            if (prerequisiteResult.IsFailure)
            {
                _logger.LogWarning(
                    "Proactive prerequisite install did not fully succeed for {ContentTitle} / {BoxTitle}: {Message} — continuing anyway (reactive Kill+Relaunch during Installing remains as a backstop).",
                    operation.ContentTitle, operation.BoxTitle, prerequisiteResult.Error.Message);
            }
        }

        return Result.Success(operation);
    }

    private async Task<Result<InstallationOperation>> ExtractArchiveAsync(InstallationOperation operation, IReadOnlyList<ArchivePart> parts, CancellationToken cancellationToken)
    {
        operation = await TransitionAsync(operation, "Extracting", cancellationToken).ConfigureAwait(false);

        // Extract into the shared Temp folder rather than beside the downloaded archives.
        var destination = ExtractionDestination(Path.GetDirectoryName(parts[0].FilePath)!, operation);
        // A failure with Archive.PathTraversal becomes ArchiveInvalid, and every other extraction
        // error becomes ExtractionFailed. Both states are fully retryable.
        var extraction = await _archiveService.ExtractAsync(parts, destination, cancellationToken).ConfigureAwait(false);
        if (extraction.IsFailure)
        {
            var stateOnFailure = extraction.Error.Code == "Archive.PathTraversal" ? "ArchiveInvalid" : "ExtractionFailed";
            operation = await FailAsync(operation, stateOnFailure, extraction.Error.Code, extraction.Error.Message, cancellationToken).ConfigureAwait(false);
            return Result.Failure<InstallationOperation>(extraction.Error);
        }

        // The extracted folder is stored on the record, so installer detection, the installer
        // engine and cleanup can find it, including when the operation is loaded again later.
        operation = await PersistAsync(operation with { ExtractedDirectory = extraction.Value }, cancellationToken).ConfigureAwait(false);
        return Result.Success(operation);
    }

    /// <summary>
    /// Finds an installer in the extracted folder and falls back to disc images found there. A
    /// direct hit is used unless its framework is manual-only and an image exists. Otherwise each
    /// image is mounted and searched, largest first, until one holds an installer.
    /// </summary>
    private async Task<Result<(InstallationOperation Operation, InstallerCandidate Candidate)>> DetectInstallerAsync(InstallationOperation operation, CancellationToken cancellationToken)
    {
        operation = await TransitionAsync(operation, "DetectingInstaller", cancellationToken).ConfigureAwait(false);

        var detection = await _installerDetectionService.DetectAsync(operation.ExtractedDirectory, cancellationToken).ConfigureAwait(false);
        if (detection.IsFailure)
        {
            operation = await FailAsync(operation, "InstallerNotFound", detection.Error.Code, detection.Error.Message, cancellationToken).ConfigureAwait(false);
            return Result.Failure<(InstallationOperation Operation, InstallerCandidate Candidate)>(detection.Error);
        }

        // A manual-only installer next to a disc image is most likely not the real installer:
        // prefer the installer inside the image then.
        var isoFile = FindIsoFile(operation.ExtractedDirectory);
        // For example, an extracted folder with a GenericExe candidate and a game.iso goes on to
        // the mount loop. A folder with the same candidate but no image returns that candidate
        // directly.
        var manualOnly = detection.Value != null && IsManualOnlyFramework(detection.Value.FrameworkType);
        if (detection.Value != null && !(isoFile != null && manualOnly))
        {
            return Result.Success((operation, detection.Value));
        }

        // Reached when detection found nothing, or when the candidate was manual-only and sat
        // beside an image. The manual-only candidate is not kept as a fallback here.
        var images = FindDiscImages(operation.ExtractedDirectory);
        if (images.Count == 0)
        {
            operation = await FailAsync(operation, "InstallerNotFound", "Installation.NoInstallerFound", "فایل نصب پیدا نشد.", cancellationToken).ConfigureAwait(false);
            return Result.Failure<(InstallationOperation Operation, InstallerCandidate Candidate)>(new Error("Installation.NoInstallerFound", "فایل نصب پیدا نشد."));
        }

        Error? lastError = null;
        foreach (var image in images)
        {
            // Each attempt moves the operation to MountingImage, so the stored state shows which
            // phase is running.
            operation = await TransitionAsync(operation, "MountingImage", cancellationToken).ConfigureAwait(false);
            var mount = await _isoMountService.MountAsync(image, cancellationToken).ConfigureAwait(false);
            if (mount.IsFailure)
            {
                _logger.LogWarning("Could not mount disc image {Image}: {Message}", image, mount.Error.Message);
                lastError = mount.Error;
                continue;
            }

            // The mount path and drive are stored before detection, so CleanupOnSuccessAsync can
            // unmount the image after a successful install.
            operation = await PersistAsync(operation with { MountedIsoPath = image, MountedIsoDriveLetter = mount.Value }, cancellationToken).ConfigureAwait(false);
            operation = await TransitionAsync(operation, "DetectingInstaller", cancellationToken).ConfigureAwait(false);
            var detectionOnMount = await _installerDetectionService.DetectAsync(mount.Value, cancellationToken).ConfigureAwait(false);
            if (detectionOnMount.IsSuccess && detectionOnMount.Value != null)
            {
                // The image stays mounted, because the installer found on it runs from there.
                return Result.Success((operation, detectionOnMount.Value));
            }

            // Unmounts an image that holds no installer before trying the next one. The stored
            // MountedIsoPath still names this image.
            await _isoMountService.UnmountAsync(image, cancellationToken).ConfigureAwait(false);
            _logger.LogWarning("No installer inside disc image {Image}; trying the next image, if any.", image);
            lastError = new Error("Installation.NoInstallerFound",
                detectionOnMount.IsFailure ? detectionOnMount.Error.Message : "فایل نصب داخل تصویر دیسک پیدا نشد.");
        }

        var failure = lastError ?? new Error("Installation.NoInstallerFound", "فایل نصب داخل تصویر دیسک پیدا نشد.");
        // The last error's code picks the state. If the last image mounted but held no installer,
        // the state is InstallerNotFound; any other code, such as a mount failure, gives
        // MountFailed. For example, if the first image fails to mount and the second mounts empty,
        // the result is InstallerNotFound.
        var failedState = failure.Code == "Installation.NoInstallerFound" ? "InstallerNotFound" : "MountFailed";
        operation = await FailAsync(operation, failedState, failure.Code, failure.Message, cancellationToken).ConfigureAwait(false);
        return Result.Failure<(InstallationOperation Operation, InstallerCandidate Candidate)>(failure);
    }

    /// <summary>
    /// These frameworks are not installed automatically: Unknown, GenericExe and Nsis. They lead to
    /// ManualInstallationPending in RunInstallerAsync and to the disc image preference in
    /// DetectInstallerAsync.
    /// </summary>
    private static bool IsManualOnlyFramework(InstallerFrameworkType frameworkType)
        => frameworkType is InstallerFrameworkType.Unknown or InstallerFrameworkType.GenericExe or InstallerFrameworkType.Nsis;

    private async Task<Result<InstallationOperation>> RunInstallerAsync(InstallationOperation operation, InstallerCandidate candidate, string targetInstallDirectory, CancellationToken cancellationToken)
    {
        // The installer path and framework are stored first, so later messages and states can name
        // the installer.
        operation = await PersistAsync(operation with
        {
            InstallerPath = candidate.ExecutablePath,
            InstallerFrameworkType = candidate.FrameworkType.ToString()
        }, cancellationToken).ConfigureAwait(false);

        if (IsManualOnlyFramework(candidate.FrameworkType))
        {
            var message = "نصب خودکار برای این نوع فایل نصب پشتیبانی نمی\u200Cشود. لطفاً " + candidate.ExecutablePath + " را دستی اجرا کنید.";
            operation = await FailAsync(operation, "ManualInstallationPending", "Installer.UnknownFramework", message, cancellationToken).ConfigureAwait(false);
            return Result.Failure<InstallationOperation>(new Error("Installer.UnknownFramework", message));
        }

        operation = await TransitionAsync(operation, "Installing", cancellationToken).ConfigureAwait(false);

        // Takes a snapshot before the installer runs. Afterwards, shortcuts created since then are
        // removed and counted, whether or not the install succeeded.
        var shortcutSnapshot = _installerShortcutCleaner.Take();
        var installingId = operation.Id;
        var install = await _installerEngine.InstallAsync(candidate, targetInstallDirectory, operation.ExtractedDirectory,
            new Progress<string>(text => SetDetail(installingId, text)), cancellationToken).ConfigureAwait(false);

        var replacedShortcuts = _installerShortcutCleaner.RemoveCreatedSince(shortcutSnapshot, targetInstallDirectory);
        if (replacedShortcuts > 0)
        {
            _replacedShortcuts[operation.Id] = replacedShortcuts;
        }

        // An installer failure is stored as ManualInstallationPending. It keeps the engine's error
        // code and a message naming the installer to run by hand.
        if (install.IsFailure)
        {
            var message = $"نصب خودکار ناموفق بود: {install.Error.Message} — لطفاً {candidate.ExecutablePath} را دستی اجرا کنید.";
            operation = await FailAsync(operation, "ManualInstallationPending", install.Error.Code, message, cancellationToken).ConfigureAwait(false);
            return Result.Failure<InstallationOperation>(new Error(install.Error.Code, message));
        }

        // The exit code is kept on the record. Success in this method does not depend on its
        // value.
        operation = await PersistAsync(operation with { InstallerExitCode = install.Value.ExitCode }, cancellationToken).ConfigureAwait(false);
        return Result.Success(operation);
    }

    private async Task<Result<InstallationOperation>> VerifyInstallationAsync(InstallationOperation operation, string targetInstallDirectory, CancellationToken cancellationToken)
    {
        operation = await TransitionAsync(operation, "VerifyingInstallation", cancellationToken).ConfigureAwait(false);

        // For example, if the installer exits but creates nothing in the target folder, the result
        // is ManualInstallationPending with Installation.EmptyInstallDirectory.
        // RetryExecutableDiscoveryAsync can re-check such an operation later.
        if (!Directory.Exists(targetInstallDirectory) || !Directory.EnumerateFileSystemEntries(targetInstallDirectory).Any())
        {
            var message = "نصب انجام شد ولی پوشه\u200Cی مقصد خالی است. لطفاً " + operation.InstallerPath + " را دستی اجرا کنید.";
            operation = await FailAsync(operation, "ManualInstallationPending", "Installation.EmptyInstallDirectory", message, cancellationToken).ConfigureAwait(false);
            return Result.Failure<InstallationOperation>(new Error("Installation.EmptyInstallDirectory", message));
        }

        return Result.Success(operation);
    }

    private async Task<Result<(InstallationOperation Operation, string ExecutablePath)>> DiscoverExecutableAsync(InstallationOperation operation, string targetInstallDirectory, CancellationToken cancellationToken)
    {
        operation = await TransitionAsync(operation, "DetectingExecutable", cancellationToken).ConfigureAwait(false);

        var cached = await _contentDetailCacheRepository.GetAsync(operation.ContentId, cancellationToken).ConfigureAwait(false);
        // Discovery gets the operation's content title plus the cached title, when one is present.
        var discovery = await _executableDiscoveryService.DiscoverAsync(targetInstallDirectory, operation.ContentTitle, cached?.Title, cancellationToken).ConfigureAwait(false);
        // Only an auto-selected executable counts. A discovery result with no auto selection still
        // leads to ExecutableNotFound.
        if (discovery.IsFailure || discovery.Value.AutoSelected == null)
        {
            var message = discovery.IsFailure ? discovery.Error.Message : "فایل اجرایی بازی به\u200Cطور خودکار پیدا نشد.";
            operation = await FailAsync(operation, "ExecutableNotFound", "ExecutableDiscovery.NotFound", message, cancellationToken).ConfigureAwait(false);
            return Result.Failure<(InstallationOperation Operation, string ExecutablePath)>(new Error("ExecutableDiscovery.NotFound", message));
        }

        return Result.Success((operation, discovery.Value.AutoSelected.ExecutablePath));
    }

    /// <summary>
    /// Saves the installed game, marks the operation Installed, then creates shortcuts, cleans up
    /// and notifies. Shortcut failures are only logged, and the operation stays Installed.
    /// </summary>
    private async Task FinalizeInstalledAsync(InstallationOperation operation, string targetInstallDirectory, string executablePath, IReadOnlyList<ArchivePart> parts, CancellationToken cancellationToken)
    {
        // The executable's directory is passed as its own argument, and the box title is passed
        // for two fields.
        var installedGame = new InstalledGame(operation.ContentId, operation.ContentTitle, targetInstallDirectory, executablePath,
            Path.GetDirectoryName(executablePath), operation.BoxTitle, operation.BoxTitle, DateTime.UtcNow, null, false, null);
        await _installedGameRepository.UpsertAsync(installedGame, cancellationToken).ConfigureAwait(false);

        operation = await TransitionAsync(operation, "Installed", cancellationToken).ConfigureAwait(false);

        var shortcutChoice = await _shortcutPreferences.GetAsync(operation.ContentId, cancellationToken).ConfigureAwait(false);
        var shortcutResult = await _desktopShortcutService.CreateOrUpdateAsync(installedGame, shortcutChoice.Desktop, shortcutChoice.StartMenu, cancellationToken).ConfigureAwait(false);
        if (shortcutResult.IsFailure)
        {
            _logger.LogWarning("Desktop shortcut creation failed for {ContentTitle} ({ContentId}): [{Code}] {Message}",
                operation.ContentTitle, operation.ContentId, shortcutResult.Error.Code, shortcutResult.Error.Message);
        }

        // Cleanup runs after Installed has been stored.
        await CleanupOnSuccessAsync(operation, parts, cancellationToken).ConfigureAwait(false);

        _notificationService.ShowInstallComplete(operation.ContentTitle, operation.ContentId);
        // TryRemove both reads and clears the count, so the replaced-shortcut notice shows once
        // per install.
        if (_replacedShortcuts.TryRemove(operation.Id, out _))
        {
            _notificationService.ShowInfo(operation.ContentTitle,
                "میان\u200Cبر نصب\u200Cکننده\u200Cی بازی با میان\u200Cبر لانچر جایگزین شد؛ اجرا از آن، زمان بازی و ترجمه را ثبت می\u200Cکند.");
        }
    }

    /// <summary>
    /// Deletes the extracted folder and its empty Temp parents, and unmounts any mounted image. It
    /// deletes the archive parts only when DeleteArchivesAfterExtraction is on at cleanup time.
    /// File errors are logged and skipped, so one locked file does not stop the rest.
    /// </summary>
    private async Task CleanupOnSuccessAsync(InstallationOperation operation, IReadOnlyList<ArchivePart> parts, CancellationToken cancellationToken)
    {
        if (operation.ExtractedDirectory != null)
        {
            try
            {
                Directory.Delete(operation.ExtractedDirectory, true);
                TrimEmptyTempParents(operation.ExtractedDirectory);
            }
            catch (Exception ex) when (ex is UnauthorizedAccessException or IOException)
            {
                _logger.LogWarning(ex, "Could not delete Extracted directory {Directory} after a successful install ({ExceptionType}).",
                    operation.ExtractedDirectory, ex.GetType().Name);
            }
        }

        if (operation.MountedIsoPath != null)
        {
            await _isoMountService.UnmountAsync(operation.MountedIsoPath, cancellationToken).ConfigureAwait(false);
        }

        var settings = await _settingsService.GetAsync(cancellationToken).ConfigureAwait(false);
        if (!settings.DeleteArchivesAfterExtraction)
        {
            return;
        }

        foreach (var part in parts)
        {
            try
            {
                File.Delete(part.FilePath);
            }
            catch (Exception ex) when (ex is UnauthorizedAccessException or IOException)
            {
                _logger.LogWarning(ex, "Could not delete archive part {FilePath} ({ExceptionType}).", part.FilePath, ex.GetType().Name);
            }
        }
    }

    /// <summary>
    /// Walks up from the extracted folder and deletes each empty parent that is strictly longer
    /// than the Temp root path and starts with it, ignoring case. For example, after
    /// Temp\Game\Box\Extracted is deleted, Temp\Game\Box and then Temp\Game are removed if empty.
    /// Temp itself is never removed because its length is not greater. A parent that is not empty,
    /// or a folder outside Temp, stops the walk.
    /// </summary>
    private static void TrimEmptyTempParents(string extractedDirectory)
    {
        try
        {
            var tempRoot = LorvedexAppsLayout.TempFolder.TrimEnd(Path.DirectorySeparatorChar);
            for (var current = Path.GetDirectoryName(extractedDirectory);
                 current != null
                 && current.TrimEnd(Path.DirectorySeparatorChar).Length > tempRoot.Length
                 && current.StartsWith(tempRoot, StringComparison.OrdinalIgnoreCase)
                 && !Directory.EnumerateFileSystemEntries(current).Any();
                 current = Path.GetDirectoryName(current))
            {
                Directory.Delete(current);
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // Best effort: leftover empty folders are harmless.
        }
    }

    /// <summary>
    /// Null when no progress text has been set since the last state change.
    /// </summary>
    public string? GetLiveDetail(Guid operationId)
    {
        return _liveDetail.TryGetValue(operationId, out var detail) ? detail : null;
    }

    private void SetDetail(Guid operationId, string text)
    {
        _liveDetail[operationId] = text;
    }

    /// <summary>
    /// The extraction folder for an operation. Archives under the managed layout are extracted
    /// into a "&lt;game&gt;\&lt;box&gt;\Extracted" folder below the shared Temp folder, not beside
    /// the downloaded archives.
    /// Falls back to a plain sibling "Extracted" for archives outside the managed layout.
    /// </summary>
    internal static string ExtractionDestination(string sourceDirectory, InstallationOperation operation)
    {
        // Replaces characters not allowed in file names with '_'. A result that is blank or only
        // dots after trimming becomes "_", so the path segment is never empty or relative.
        static string Safe(string value)
        {
            // For example, "Game: X" becomes "Game_ X" because ':' is invalid in Windows file
            // names, and "..." or "  " becomes "_".
            var invalid = Path.GetInvalidFileNameChars();
            var chars = value.Select(c => invalid.Contains(c) ? '_' : c).ToArray();
            var result = new string(chars).Trim();
            return string.IsNullOrWhiteSpace(result) || result.All(c => c == '.' || c == ' ') ? "_" : result;
        }

        // Archives outside the managed root are extracted beside themselves.
        if (!LorvedexAppsLayout.IsUnderRoot(sourceDirectory))
        {
            return Path.Combine(sourceDirectory, "Extracted");
        }
        // Operations with the same content and box titles share this folder.
        return Path.Combine(LorvedexAppsLayout.TempFolder, Safe(operation.ContentTitle),
            Safe(operation.BoxTitle), "Extracted");
    }

    /// <summary>
    /// Recursively finds every candidate disc image (.iso anywhere; a .img is only accepted at
    /// >= 1 MB). Ordered most-likely-installer first: biggest image first.
    /// </summary>
    internal static List<string> FindDiscImages(string directory)
    {
        // Enumerates every file below the folder. An access or I/O error anywhere in the walk
        // returns an empty list, which DetectInstallerAsync treats as no image.
        try
        {
            // For example, game.iso (4 GB), boot.img (512 KB) and data.img (700 MB) give game.iso,
            // then data.img. boot.img is left out because it is below the 1 MB floor.
            return Directory.EnumerateFiles(directory, "*.*", SearchOption.AllDirectories)
                .Where(f => f.EndsWith(".iso", StringComparison.OrdinalIgnoreCase)
                    || (f.EndsWith(".img", StringComparison.OrdinalIgnoreCase) && new FileInfo(f).Length >= 1024 * 1024))
                .OrderByDescending(f => new FileInfo(f).Length)
                .ToList();
        }
        catch (Exception ex) when (ex is UnauthorizedAccessException or IOException)
        {
            return new List<string>();
        }
    }

    /// <summary>
    /// The first entry of FindDiscImages, which is the largest image and may be a .img; null when
    /// there is none.
    /// </summary>
    internal static string? FindIsoFile(string directory) => FindDiscImages(directory).FirstOrDefault();

    /// <summary>
    /// Stamps UpdatedAtUtc and stores the new record. Callers must continue with the returned
    /// record.
    /// </summary>
    private async Task<InstallationOperation> PersistAsync(InstallationOperation operation, CancellationToken cancellationToken)
    {
        var updated = operation with { UpdatedAtUtc = DateTime.UtcNow };
        await _operationRepository.UpdateAsync(updated, cancellationToken).ConfigureAwait(false);
        return updated;
    }

    /// <summary>
    /// Moves to a new state, clears the error fields and the live progress text, and logs the
    /// change.
    /// </summary>
    private async Task<InstallationOperation> TransitionAsync(InstallationOperation operation, string newState, CancellationToken cancellationToken)
    {
        _liveDetail.TryRemove(operation.Id, out _);
        var updated = await PersistAsync(operation with { State = newState, ErrorCode = null, ErrorMessage = null }, cancellationToken).ConfigureAwait(false);
        _logger.LogInformation("Installation {ContentTitle} / {BoxTitle} -> {State}", updated.ContentTitle, updated.BoxTitle, newState);
        return updated;
    }

    /// <summary>
    /// Stores a failure state with its error code and message, logs it, and shows an install error
    /// notification carrying the operation id. Returns the stored record.
    /// </summary>
    private async Task<InstallationOperation> FailAsync(InstallationOperation operation, string state, string errorCode, string errorMessage, CancellationToken cancellationToken)
    {
        var updated = await PersistAsync(operation with { State = state, ErrorCode = errorCode, ErrorMessage = errorMessage }, cancellationToken).ConfigureAwait(false);
        _logger.LogWarning("Installation {ContentTitle} / {BoxTitle} -> {State}: [{ErrorCode}] {ErrorMessage}", updated.ContentTitle, updated.BoxTitle, state, errorCode, errorMessage);
        _notificationService.ShowInstallError(updated.ContentTitle, errorMessage, updated.ContentId, updated.Id);
        return updated;
    }

}
