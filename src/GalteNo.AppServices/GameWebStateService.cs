/*
 * Builds one game's web state. It gathers raw facts from the library, the download queue, install
 * operations, play sessions and the executable check. It passes them to GameWebStateLogic and then
 * overlays display fields on that result.
 */
namespace GalteNo.AppServices;

internal sealed partial class GameWebStateService
{
    /// <summary>
    /// One game's state for the site's "my games" bubbles, from the same live sources as the
    /// library card: library, installs under way, downloads, running games and play time.
    /// </summary>
    public async Task<GameWebState> GetAsync(int contentId, CancellationToken cancellationToken = default)
    {
        // The item is null when the game is not in the library; every later read of it is
        // null-conditional, so such a game still yields a state built from its tasks and play
        // time.
        var item = (await _library.GetLibraryAsync(cancellationToken).ConfigureAwait(false))
            .FirstOrDefault(i => i.ContentId == contentId);
        var tasks = (await _downloads.GetAllAsync(cancellationToken).ConfigureAwait(false))
            .Where(t => t.ContentId == contentId).ToList();
        var installing = (await _lifecycle.GetOperationsAsync(cancellationToken).ConfigureAwait(false))
            .Any(o => o.ContentId == contentId && MyGamesLogic.IsInstallingState(o.State));
        var played = await _playSessions.GetGamePlaytimeAsync(contentId, cancellationToken).ConfigureAwait(false);
        var game = item?.InstalledGame;
        // The executable check runs only for an installed game, and a failure result from it, not
        // an exception, marks the file as missing.
        var executableMissing = game is not null
                                && (await _stateChecker.CheckAsync(game, cancellationToken).ConfigureAwait(false)).IsFailure;

        // IsDownloading holds while any of the game's tasks has a status other than Complete,
        // Error, Removed or Interrupted, so a paused task counts. LastPlayedUtc prefers the
        // installed record's time over the play-session history.
        var facts = new GameFacts(
            contentId,
            FirstText(item?.PersianTitle, item?.ContentTitle, tasks.FirstOrDefault()?.ContentTitle) ?? string.Empty,
            IsRunning: _playSessions.GetRunningContentIds().Contains(contentId),
            IsInstalled: game is not null,
            ExecutableMissing: executableMissing,
            IsInstalling: installing,
            ReadyToInstall: item?.ReadyForManualInstallOperationId is not null,
            IsDownloaded: item?.CompletedPartsCount > 0,
            IsDownloading: tasks.Any(t => t.Status is not ("Complete" or "Error" or "Removed" or "Interrupted")),
            IsFavorite: item?.IsFavorite ?? false,
            SizeBytes: item?.TotalSizeBytes ?? 0,
            DownloadedAtUtc: item?.LastDownloadedAtUtc ?? default,
            LastPlayedUtc: game?.LastPlayedAtUtc ?? played.LastStartedAtUtc,
            PlayedSeconds: played.TotalSeconds,
            IsExternal: game?.IsExternal ?? false);
        var update = await EvaluateUpdateAsync(contentId, item, game?.InstalledVersion, cancellationToken).ConfigureAwait(false);
        // installOperationAvailable needs a library item that either waits for a manual install or
        // has completed parts; translationBusy is true while any game is being translated, not
        // only this one.
        var state = GameWebStateLogic.From(
            facts,
            game?.InstalledVersion,
            item?.DownloadedBoxTitle,
            installOperationAvailable: item is not null && (item.ReadyForManualInstallOperationId is not null || item.CompletedPartsCount > 0),
            translationBusy: _translation.ActiveContentId is not null,
            update);
        // Minutes are truncated, so 359 seconds show as 5, and the downloaded box title is tried
        // before the installed game's source box title.
        return state with
        {
            PlayedMinutes = (int)(played.TotalSeconds / 60),
            LastPlayedAtUtc = facts.LastPlayedUtc,
            DownloadPercent = DownloadPercentOf(tasks.Select(t => (t.CompletedBytes, t.TotalBytes))),
            BoxTitle = FirstText(item?.DownloadedBoxTitle, game?.SourceBoxTitle),
        };
    }
}
