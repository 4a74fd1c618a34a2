using Microsoft.Extensions.Logging;
using GalteNo.Common.Results;
using GalteNo.Domain.Downloads;
using GalteNo.Domain.Installation;
using GalteNo.Installation;
using GalteNo.Storage;
using System.Runtime.Versioning;

namespace GalteNo.AppServices;

[SupportedOSPlatform("windows")]
internal sealed class UninstallService : IUninstallService
{
    private readonly IInstalledGameRepository _installedGameRepository;
    private readonly IInstallationOperationRepository _operationRepository;
    private readonly IDownloadTaskRepository _downloadTaskRepository;
    private readonly IGameTranslationProfileRepository _translationProfileRepository;
    private readonly IInstalledGameStateChecker _installedGameStateChecker;
    private readonly IGameUninstallRunner _uninstallRunner;
    private readonly INotificationService _notificationService;
    private readonly ILogger<UninstallService> _logger;

    /// <summary>
    /// The launcher's own cover folder: only files under it are ever deleted
    /// when a manual game is removed -- a user's own picked cover is never the
    /// launcher's to delete.
    /// </summary>
    private readonly string? _externalCoverFolder;

    /// <summary>Shortcut upkeep; optional, so older wiring still builds.</summary>
    private readonly IDesktopShortcutService? _shortcuts;

    public UninstallService(
        IInstalledGameRepository installedGameRepository,
        IInstallationOperationRepository operationRepository,
        IDownloadTaskRepository downloadTaskRepository,
        IGameTranslationProfileRepository translationProfileRepository,
        IInstalledGameStateChecker installedGameStateChecker,
        IGameUninstallRunner uninstallRunner,
        INotificationService notificationService,
        ILogger<UninstallService> logger,
        string? externalCoverFolder = null,
        IDesktopShortcutService? shortcuts = null)
    {
        _shortcuts = shortcuts;
        _externalCoverFolder = externalCoverFolder;
        _installedGameRepository = installedGameRepository;
        _operationRepository = operationRepository;
        _downloadTaskRepository = downloadTaskRepository;
        _translationProfileRepository = translationProfileRepository;
        _installedGameStateChecker = installedGameStateChecker;
        _uninstallRunner = uninstallRunner;
        _notificationService = notificationService;
        _logger = logger;
    }

    /// <summary>
    /// Removing a manually-added game: forget the record, its
    /// translation profile and its library cover; never touch the game files.
    /// </summary>
    private async Task<Result> RemoveExternalAsync(
        InstalledGame game, CancellationToken cancellationToken)
    {
        // The record goes first. The steps after it keep running with the in-memory game object.
        await _installedGameRepository.DeleteAsync(game.ContentId, cancellationToken)
            .ConfigureAwait(false);
        await _translationProfileRepository.DeleteAsync(game.ContentId, cancellationToken)
            .ConfigureAwait(false);

        // Only the game's shortcuts go; the game files are never touched.
        _shortcuts?.Remove(game);

        if (!string.IsNullOrWhiteSpace(game.ExternalCoverPath)
            && ExternalGameLogic.IsLauncherOwnedCover(game.ExternalCoverPath, _externalCoverFolder))
        {
            // The cover is deleted only when the launcher owns it, per the check above. Failing to
            // delete it only logs a warning and does not fail the removal.
            try { File.Delete(game.ExternalCoverPath!); }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                _logger.LogWarning(
                    "Could not delete the cover copy of external game {ContentId}: {Message}",
                    game.ContentId, ex.Message);
            }
        }

        _logger.LogInformation(
            "Removed external game {ContentTitle} (ContentId={ContentId}) from the launcher; files untouched.",
            game.ContentTitle, game.ContentId);
        return Result.Success();
    }

    // PreviewAsync/UninstallGameAsync: remove ONE
    // installed game (contentId), leaving every other installed game intact.
    // Resolves that game's exact source box from the stored record and only
    // acts on matching records.

    public async Task<UninstallPreview?> PreviewAsync(
        int contentId, CancellationToken cancellationToken = default)
    {
        var game = await _installedGameRepository.GetByContentIdAsync(contentId, cancellationToken)
            .ConfigureAwait(false);
        if (game is null)
        {
            return null;
        }

        var stateResult = await _installedGameStateChecker
            .CheckAsync(game, cancellationToken).ConfigureAwait(false);

        // The middle value is true when the state check succeeds, the same test the uninstall uses
        // to choose between running the uninstaller and deleting what is left.
        return new UninstallPreview(game.ContentTitle, stateResult.IsSuccess, game.IsExternal);
    }

    /// <summary>
    /// Orchestrates BOTH cases (runner runs the game's OWN
    /// registered uninstaller, or -- if its executable is already gone -- just
    /// deletes what's left). Then removes this game's installed-game record,
    /// its installation operation, and (optionally) its translation profile and
    /// staged downloads; an orphaned Registry key is cleaned up last.
    /// </summary>
    public async Task<Result> UninstallGameAsync(
        int contentId, bool deleteDownloadFiles, CancellationToken cancellationToken = default)
    {
        var game = await _installedGameRepository.GetByContentIdAsync(contentId, cancellationToken)
            .ConfigureAwait(false);
        if (game is null)
        {
            return Result.Failure(new Error("Uninstall.NotInstalled", "این بازی نصب نشده است."));
        }

        // A manually-added game has no installer we own; removal leaves the
        // files where the user keeps them and forgets the record.
        if (game.IsExternal)
        {
            // External games return here, before any state check, so their install folder is never
            // deleted.
            return await RemoveExternalAsync(game, cancellationToken).ConfigureAwait(false);
        }

        var stateResult = await _installedGameStateChecker
            .CheckAsync(game, cancellationToken).ConfigureAwait(false);
        // A failed state check is not treated as an error. It sends the uninstall down the path
        // that only deletes leftovers.
        bool exeExists = stateResult.IsSuccess;

        string? orphanedRegistryKeyPath = null;
        if (exeExists)
        {
            var runResult = await _uninstallRunner.TryRunRegisteredUninstallerAsync(
                game.InstallPath, cancellationToken).ConfigureAwait(false);
            if (runResult.IsFailure)
            {
                _logger.LogError("Registered uninstaller failed for {ContentTitle} (ContentId={ContentId}): {Message}",
                    game.ContentTitle, contentId, runResult.Error.Message);
                // When the registered uninstaller fails, every record, operation and download is
                // left untouched, so the game still shows as installed.
                return Result.Failure(runResult.Error);
            }

            if (runResult.Value.Outcome == GameUninstallRunOutcome.NoRegisteredUninstallerFound)
            {
                // Game had no UninstallString to run at all — finish its removal
                // directly so a failed game wipes completely instead of leaving
                // its folder behind for another reinstall attempt to fail on.
                _logger.LogInformation("No registered uninstaller for {ContentTitle} (ContentId={ContentId}) — deleting the install folder directly.",
                    game.ContentTitle, contentId);
                // Folder deletion goes through a helper that takes the logger, and the uninstall
                // continues on the next line without checking a result.
                SafeDirectoryDeleter.TryDeleteRecursive(game.InstallPath, _logger);
                orphanedRegistryKeyPath = runResult.Value.OrphanedRegistryKeyPath;
            }
        }
        else
        {
            _logger.LogInformation("Executable for {ContentTitle} (ContentId={ContentId}) no longer exists — the user already removed it manually; cleaning up records/any remaining folder only.",
                game.ContentTitle, contentId);
            SafeDirectoryDeleter.TryDeleteRecursive(game.InstallPath, _logger);
            // Only these two paths set an orphaned key path; a successful registered uninstaller
            // leaves it null, so no registry cleanup follows.
            orphanedRegistryKeyPath = _uninstallRunner.FindOrphanedRegistryKeyPath(game.InstallPath);
        }

        // ONLY this one game's installed-game record (scoped by contentId, NOT
        // the whole table), per the single-game-uninstall rule.
        await _installedGameRepository.DeleteAsync(contentId, cancellationToken).ConfigureAwait(false);
        // Shortcuts are removed after the record delete, using the game object loaded earlier.
        _shortcuts?.Remove(game);

        // Only remove THIS game's own installation operation (content + source
        // box), never every operation for the same ContentId — a game can have
        // several downloaded boxes (e.g. multiple airing episodes).
        var operation = await _operationRepository
            .GetByContentAndBoxAsync(contentId, game.SourceBoxTitle, cancellationToken).ConfigureAwait(false);
        // No operation is found when no row matches this content and source box; that case is
        // skipped quietly.
        if (operation is not null)
        {
            if (deleteDownloadFiles)
            {
                // No install state to resume from at all: delete the row entirely,
                // not just downgraded to ReadyForManualInstall (which still meant
                // "resumable" to nothing anymore).
                await _operationRepository.DeleteAsync(operation.Id, cancellationToken).ConfigureAwait(false);
            }
            else
            {
                // Failed or installed state is no longer resumable for THIS game; staged files remain.
                var revertedOperation = operation with
                {
                    State = "ReadyForManualInstall",
                    ErrorCode = null,
                    ErrorMessage = null,
                    UpdatedAtUtc = DateTime.UtcNow
                };
                // Keeping the row and resetting it to ReadyForManualInstall lets the staged files
                // that were kept be installed again later.
                await _operationRepository.UpdateAsync(revertedOperation, cancellationToken).ConfigureAwait(false);
            }
        }

        // Delete staged downloads ONLY when
        // explicitly asked (deleteDownloadFiles), or never when not. Both the
        // user-chosen (deleteDownloadFiles=false) and deleting (=true) paths are
        // reachable from the Uninstall action; see UninstallWorkflow.
        if (deleteDownloadFiles)
        {
            // The game's translation profile goes with its other records.
            await _translationProfileRepository.DeleteAsync(contentId, cancellationToken)
                .ConfigureAwait(false);

            // Tasks are matched on both content and box, so other boxes of the same content keep
            // their downloads.
            var relatedTasks = (await _downloadTaskRepository.GetAllAsync(cancellationToken).ConfigureAwait(false))
                .Where(t => t.ContentId == contentId && t.BoxTitle == game.SourceBoxTitle)
                .ToList();
            if (relatedTasks.Count > 0)
            {
                // Only the first task's destination folder is deleted. The code assumes every task
                // of one box shares that folder.
                SafeDirectoryDeleter.TryDeleteRecursive(relatedTasks[0].DestinationDirectory, _logger);
                foreach (var task in relatedTasks)
                {
                    await _downloadTaskRepository.DeleteAsync(task.Id, cancellationToken).ConfigureAwait(false);
                }
            }
        }

        // The runner reports an orphaned Registry key for this game only;
        // cleaning it up never blocks any other installed game.
        if (orphanedRegistryKeyPath is not null)
        {
            // Registry cleanup runs last, so declining the elevation prompt cannot leave any
            // record behind.
            await CleanupOrphanedRegistryKeyAsync(orphanedRegistryKeyPath, game.ContentTitle, cancellationToken)
                .ConfigureAwait(false);
        }

        _logger.LogInformation("Uninstalled {ContentTitle} (ContentId={ContentId}, DeleteDownloadFiles={DeleteDownloadFiles}).",
            game.ContentTitle, contentId, deleteDownloadFiles);
        return Result.Success();
    }

    private async Task CleanupOrphanedRegistryKeyAsync(
        string registryKeyPath, string contentTitle, CancellationToken cancellationToken)
    {
        _logger.LogInformation("Found an orphaned Registry Uninstall key for {ContentTitle} at {Path} — requesting elevation to clean it up.",
            contentTitle, registryKeyPath);
        // The user is told before the elevation prompt appears. Whether the cleanup then succeeds
        // or not, this method only logs the result.
        _notificationService.ShowUninstallElevationRequired(contentTitle);

        // Deletion (by key path only, value
        // content validated as orphaned AFTER elevation) runs under its own
        // elevation request -- may be declined (surfaced as a warning, never
        // blocks the uninstall itself), and reg.exe failure is NOT fatal.
        if (await _uninstallRunner.TryDeleteOrphanedRegistryKeyAsync(registryKeyPath, cancellationToken)
            .ConfigureAwait(false))
        {
            _logger.LogInformation("Cleaned up orphaned Registry key {Path} for {ContentTitle}.",
                registryKeyPath, contentTitle);
        }
        else
        {
            _logger.LogWarning("Orphaned Registry key {Path} for {ContentTitle} was NOT cleaned up (UAC prompt declined, or reg.exe failed) " +
                "— known, accepted limitation (§C.17): reinstalling this exact game via the same Fallback path again may hit the same stale-registration failure the original GYLT bug did.",
                registryKeyPath, contentTitle);
        }
    }
}
