/*
 * Recovers installation operations that a previous run left unfinished, choosing by recorded state
 * whether to restart them, clean up and then restart them, or park them for the user. RunAsync
 * loads every operation from the repository once, drops those whose state is in TerminalStates,
 * and passes each remaining one to RecoverOperationAsync, which switches on State. The restart
 * paths hand the operation to the lifecycle service without awaiting it. The cleanup path first
 * deletes the partial extraction directory and unmounts any recorded image. The halt path writes
 * an updated record back to the repository.
 */
namespace GalteNo.AppServices;

using System.Runtime.Versioning;
using Microsoft.Extensions.Logging;
using GalteNo.Domain.Installation;
using GalteNo.Installation;
using GalteNo.Storage;

/// <summary>
/// Reads every persisted installation operation once and handles each one that a previous app run left
/// <b>non-terminal</b>:
///
/// <list type="bullet">
///   <item><description><b>Safe to just re-run from the top</b>: <see cref="InstallationOperationState.Pending"/>,
///     <see cref="InstallationOperationState.ValidatingArchive"/>,
///     <see cref="InstallationOperationState.PreparingPrerequisites"/>. The operation is resumed through
///     <see cref="IGameLifecycleService.ResumeOperationAsync"/>.</description></item>
///   <item><description><b>Must clean up the partial artifact first</b>:
///     <see cref="InstallationOperationState.Extracting"/>,
///     <see cref="InstallationOperationState.DetectingInstaller"/>,
///     <see cref="InstallationOperationState.MountingImage"/>. The partially-extracted directory is deleted
///     (if it still exists) and the mounted image is unmounted (if one was recorded), then the operation is
///     resumed.</description></item>
///   <item><description><b>Must halt safely, never resume automatically</b>:
///     <see cref="InstallationOperationState.Installing"/>, <see cref="InstallationOperationState.VerifyingInstallation"/>,
///     <see cref="InstallationOperationState.DetectingExecutable"/>. These are marked
///     <see cref="InstallationOperationState.ManualInstallationPending"/> with a human-readable message so the
///     user can decide what to do.</description></item>
/// </list>
/// </summary>
[SupportedOSPlatform("windows")]
internal sealed class InstallationRecoveryService : IInstallationRecoveryService
{
    private readonly IInstallationOperationRepository _operationRepository;
    private readonly IGameLifecycleService _gameLifecycleService;
    private readonly IIsoMountService _isoMountService;
    private readonly ILogger<InstallationRecoveryService> _logger;

    public InstallationRecoveryService(
        IInstallationOperationRepository operationRepository,
        IGameLifecycleService gameLifecycleService,
        IIsoMountService isoMountService,
        ILogger<InstallationRecoveryService> logger)
    {
        _operationRepository = operationRepository;
        _gameLifecycleService = gameLifecycleService;
        _isoMountService = isoMountService;
        _logger = logger;
    }

    public async Task RunAsync(CancellationToken cancellationToken = default)
    {
        IReadOnlyList<InstallationOperation> allOperations;
        try
        {
            // If loading fails, the error is logged and the method returns without touching any
            // operation, so recovery is simply skipped for this run.
            allOperations = await _operationRepository.GetAllAsync(cancellationToken).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex,
                "InstallationRecoveryService could not read installation operations at startup ({ExceptionType}): {Message}",
                ex.GetType().Name, ex.Message);
            return;
        }

        // States are matched ordinally, so case must match exactly. Any state not in the set,
        // including an unknown one, counts as non-terminal and reaches the switch below.
        List<InstallationOperation> nonTerminal = allOperations.Where(o => !TerminalStates.Contains(o.State)).ToList();
        if (nonTerminal.Count == 0)
        {
            return;
        }

        _logger.LogInformation("InstallationRecoveryService found {Count} non-terminal installation operation(s) at startup.", nonTerminal.Count);
        foreach (InstallationOperation operation in nonTerminal)
        {
            // Each operation gets its own try block, so an exception from cleanup, unmounting or
            // the repository update is logged and the loop still moves on to the next operation.
            try
            {
                await RecoverOperationAsync(operation, cancellationToken).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex,
                    "Unexpected exception recovering operation {Id} ({ContentTitle} / {BoxTitle}) ({ExceptionType}): {Message}",
                    operation.Id, operation.ContentTitle, operation.BoxTitle, ex.GetType().Name, ex.Message);
            }
        }
    }

    private async Task RecoverOperationAsync(InstallationOperation operation, CancellationToken cancellationToken)
    {
        switch (operation.State)
        {
            case InstallationOperationState.Pending:
            case InstallationOperationState.ValidatingArchive:
            case InstallationOperationState.PreparingPrerequisites:
                _logger.LogInformation(
                    "Recovering {ContentTitle} / {BoxTitle} from {State} — restarting (nothing written yet).",
                    operation.ContentTitle, operation.BoxTitle, operation.State);
                // The returned task is discarded. The loop continues without waiting, and any
                // exception that task completes with never reaches the catch in RunAsync.
                ResumeInBackground(operation, cancellationToken);
                break;

            case InstallationOperationState.Extracting:
            case InstallationOperationState.DetectingInstaller:
            case InstallationOperationState.MountingImage:
                _logger.LogInformation(
                    "Recovering {ContentTitle} / {BoxTitle} from {State} — cleaning up partial extraction/mount, then restarting.",
                    operation.ContentTitle, operation.BoxTitle, operation.State);
                // Cleanup runs before the resume so the restarted operation does not find leftover
                // extracted files or a mounted image. If cleanup throws, ResumeInBackground is
                // never reached and the operation keeps its state for the next run.
                await CleanupBeforeRestartAsync(operation, cancellationToken).ConfigureAwait(false);
                ResumeInBackground(operation, cancellationToken);
                break;

            case InstallationOperationState.Installing:
            case InstallationOperationState.VerifyingInstallation:
            case InstallationOperationState.DetectingExecutable:
                await TransitionToManualPendingAsync(operation, cancellationToken).ConfigureAwait(false);
                break;

            // The state is left unchanged, so the operation stays non-terminal and triggers this
            // warning again on every later run.
            default:
                _logger.LogWarning(
                    "InstallationRecoveryService found operation {Id} in an unrecognized non-terminal state '{State}' — leaving it as-is.",
                    operation.Id, operation.State);
                break;
        }
    }

    /// <remarks>Starts the resumed operation without awaiting it.</remarks>
    private void ResumeInBackground(InstallationOperation operation, CancellationToken cancellationToken)
        => _gameLifecycleService.ResumeOperationAsync(operation, cancellationToken);

    private async Task CleanupBeforeRestartAsync(InstallationOperation operation, CancellationToken cancellationToken)
    {
        // A directory that was never recorded, or is already gone, is not treated as an error.
        if (operation.ExtractedDirectory is not null && Directory.Exists(operation.ExtractedDirectory))
        {
            try
            {
                Directory.Delete(operation.ExtractedDirectory, recursive: true);
            }
            catch (Exception ex) when (ex is UnauthorizedAccessException or IOException)
            {
                // Delete failures are only logged. The unmount below still runs and the caller
                // still resumes the operation, which may then meet the leftover files.
                _logger.LogWarning(
                    ex,
                    "Could not delete partial Extracted directory {Directory} during recovery ({ExceptionType}).",
                    operation.ExtractedDirectory, ex.GetType().Name);
            }
        }

        // UnmountAsync is not wrapped here, so a failure propagates to RunAsync and the operation
        // is not resumed.
        if (operation.MountedIsoPath is not null)
        {
            await _isoMountService.UnmountAsync(operation.MountedIsoPath, cancellationToken).ConfigureAwait(false);
        }
    }

    private async Task TransitionToManualPendingAsync(InstallationOperation operation, CancellationToken cancellationToken)
    {
        // The message depends on whether an installer path was recorded. When one exists, it is
        // embedded so the user knows which installer to inspect or run by hand.
        string errorMessage = operation.InstallerPath is null
            ? "نصب هنگام قطع/راه\u200Cاندازی مجدد سیستم متوقف شد و ادامه\u200Cی خودکار آن امن نیست."
            : $"نصب هنگام قطع/راه\u200Cاندازی مجدد سیستم متوقف شد. لطفاً {operation.InstallerPath} را بررسی یا دستی اجرا کنید.";

        // The with expression copies the record and changes only these four fields, keeping Id and
        // the titles. ManualInstallationPending is in TerminalStates, so later runs skip this
        // operation.
        InstallationOperation updated = operation with
        {
            State = InstallationOperationState.ManualInstallationPending,
            ErrorCode = "Installation.InterruptedByRestart",
            ErrorMessage = errorMessage,
            UpdatedAtUtc = DateTime.UtcNow,
        };
        // The record is persisted before the warning is logged. If the update throws, no warning
        // is written and the operation stays in its interrupted state.
        await _operationRepository.UpdateAsync(updated, cancellationToken).ConfigureAwait(false);
        _logger.LogWarning(
            "Operation {Id} ({ContentTitle} / {BoxTitle}) was interrupted mid-install — moved to ManualInstallationPending.",
            updated.Id, updated.ContentTitle, updated.BoxTitle);
    }

    /// <summary>
    /// Every state not listed here is a recovery candidate. WaitingForInstall and
    /// ReadyForManualInstall are listed, so operations in them are never resumed or changed by this
    /// service.
    /// </summary>
    private static readonly HashSet<string> TerminalStates = new(StringComparer.Ordinal)
    {
        "Installed",
        "MissingPart",
        "ArchiveInvalid",
        "InsufficientDiskSpace",
        "ExtractionFailed",
        "InstallerNotFound",
        "MountFailed",
        "ManualInstallationPending",
        "InstallationFailed",
        "ExecutableNotFound",
        "Cancelled",
        "WaitingForInstall",
        "ReadyForManualInstall",
    };
}
