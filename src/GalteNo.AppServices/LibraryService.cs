/*
 * Serves the user's game library on Windows by launching installed games and building the library
 * list. PlayAsync looks up the install and hands it to the launcher. Only after a successful
 * launch does it stamp the last-played time and open a play session. GetLibraryAsync loads
 * downloads, cached catalog metadata, favorites, installs and pending installation operations once
 * each. It then merges them into one item per content ID in four passes, where each later pass
 * skips IDs already present, so earlier passes take precedence.
 */
using Microsoft.Extensions.Logging;
using GalteNo.Api;
using GalteNo.Common.Results;
using GalteNo.Domain.Content;
using GalteNo.Domain.Downloads;
using GalteNo.Domain.Installation;
using GalteNo.Installation;
using GalteNo.Storage;
using System.Diagnostics;
using System.Runtime.Versioning;
using System.Collections.Concurrent;
using GalteNo.Domain.Playtime;

namespace GalteNo.AppServices;

[SupportedOSPlatform("windows")]
internal sealed class LibraryService : ILibraryService
{
    private readonly IDownloadTaskRepository _downloadTaskRepository;
    private readonly IContentCacheRepository _contentCacheRepository;
    private readonly IFavoriteRepository _favoriteRepository;
    private readonly IInstalledGameRepository _installedGameRepository;
    private readonly IInstallationOperationRepository _operationRepository;
    private readonly IGameLauncher _gameLauncher;
    private readonly IPlaySessionService _playSessions;

    public LibraryService(
        IDownloadTaskRepository downloadTaskRepository,
        IContentCacheRepository contentCacheRepository,
        IFavoriteRepository favoriteRepository,
        IInstalledGameRepository installedGameRepository,
        IInstallationOperationRepository operationRepository,
        IGameLauncher gameLauncher,
        IPlaySessionService playSessions)
    {
        _downloadTaskRepository = downloadTaskRepository;
        _contentCacheRepository = contentCacheRepository;
        _favoriteRepository = favoriteRepository;
        _installedGameRepository = installedGameRepository;
        _operationRepository = operationRepository;
        _gameLauncher = gameLauncher;
        _playSessions = playSessions;
    }

    /// <summary>
    /// Returns the launcher's result unchanged, so the caller sees the launcher's own value or
    /// error. The only error produced here is Library.NotInstalled, returned before any launch is
    /// attempted.
    /// </summary>
    public async Task<Result<int>> PlayAsync(int contentId, PlayLaunchSource source = default, CancellationToken cancellationToken = default)
    {
        var installedGame = await _installedGameRepository.GetByContentIdAsync(contentId, cancellationToken).ConfigureAwait(false);
        if (installedGame is null)
        {
            return Result.Failure<int>(new Error(
                "Library.NotInstalled",
                "این بازی نصب نشده است."));
        }

        var launchResult = await _gameLauncher.LaunchAsync(installedGame, cancellationToken).ConfigureAwait(false);

        if (launchResult.IsSuccess)
        {
            // The last-played stamp is written before the session starts, so it stays set even
            // when starting the session fails or is cancelled.
            await _installedGameRepository.UpdateLastPlayedAsync(contentId, DateTime.UtcNow, cancellationToken)
                .ConfigureAwait(false);

            try
            {
                // Cancellation is excluded by the filter below and propagates to the caller even
                // though the game has already launched and its last-played time is saved.
                await _playSessions.BeginAsync(contentId, launchResult.Value, source, cancellationToken)
                    .ConfigureAwait(false);
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                // A recorder fault must not present a successful launch as failed.
                Trace.TraceWarning("Play session could not be started: " + ex.Message);
            }
        }

        return launchResult;
    }

    public async Task<IReadOnlyList<LibraryItem>> GetLibraryAsync(CancellationToken cancellationToken = default)
    {
        var allTasks = await _downloadTaskRepository.GetAllAsync(cancellationToken).ConfigureAwait(false);
        // Only the tasks LibraryBoxRules selects here feed the first pass's file count and size;
        // allTasks is kept for the in-flight pass further down.
        var completedTasks = LibraryBoxRules.CompleteBoxTasks(allTasks);

        // Cached catalog metadata, its box-art URL included.
        var cachedContent = await _contentCacheRepository.GetAllAsync(cancellationToken).ConfigureAwait(false);
        // ToDictionary throws on a repeated key, so every cached entry must carry a distinct Id;
        // the same holds for ContentId among installed games below.
        var cacheById = cachedContent.ToDictionary(c => c.Id);

        var favoriteIds = await _favoriteRepository.GetAllContentIdsAsync(cancellationToken).ConfigureAwait(false);

        var installedGames = await _installedGameRepository.GetAllAsync(cancellationToken).ConfigureAwait(false);
        var installedByContentId = installedGames.ToDictionary(g => g.ContentId);

        // Installations still waiting to be carried out.
        var pendingOperations = await _operationRepository.GetAllAsync(cancellationToken).ConfigureAwait(false);
        // Only the two waiting states count. When one content has several such operations, the
        // first one in repository order supplies the ID.
        var pendingByContentId = pendingOperations
            .Where(o => o.State is "ReadyForManualInstall" or "WaitingForInstall")
            .GroupBy(o => o.ContentId)
            .ToDictionary(g => g.Key, g => (Guid?)g.First().Id);

        var result = new Dictionary<int, LibraryItem>();

        // First pass: one item per content with selected tasks, taking precedence over every later
        // pass.
        foreach (var group in completedTasks.GroupBy(t => t.ContentId))
        {
            var first = group.First();

            long totalSize = 0;
            var cachedContentSummary = cacheById.GetValueOrDefault(group.Key);

            // Size is the sum of files still on disk. A task whose file was moved or deleted adds
            // nothing, so a group whose files are all gone reports 0 bytes while still counting
            // its tasks.
            foreach (var task in group)
            {
                var path = Path.Combine(task.DestinationDirectory, task.FileName);

                if (File.Exists(path))
                {
                    totalSize += new FileInfo(path).Length;
                }
            }

            // Takes the parent of the first task's destination, e.g. D:\Games\Title\Box1 gives
            // D:\Games\Title. For a root such as C:\, GetDirectoryName yields null and the
            // destination itself is used.
            var contentRootDirectory = Path.GetDirectoryName(first.DestinationDirectory) ?? first.DestinationDirectory;

            // The newest task by creation time supplies the current box title, while the distinct
            // list keeps every box title seen in the group.
            result[group.Key] = new LibraryItem(
                group.Key,
                first.ContentTitle,
                cachedContentSummary?.CoverImageUrl,
                group.Count(),
                totalSize,
                group.Max(t => t.CreatedAtUtc),
                contentRootDirectory,
                favoriteIds.Contains(group.Key),
                installedByContentId.GetValueOrDefault(group.Key),
                pendingByContentId.GetValueOrDefault(group.Key),
                cachedContentSummary?.Title,
                cachedContentSummary?.PersianTitle,
                group.OrderByDescending(t => t.CreatedAtUtc).First().BoxTitle,
                group.Select(t => t.BoxTitle).Distinct().ToList(),
                cachedContentSummary?.ReleaseYear);
        }

        // Downloads still in flight.
        foreach (var group in allTasks
            .Where(t => t.Status is not ("Complete" or "Removed"))
            .GroupBy(t => t.ContentId))
        {
            // A content with both selected and unfinished tasks keeps its first-pass item.
            // In-flight items carry zero count, zero size and an empty directory.
            if (result.ContainsKey(group.Key))
            {
                continue;
            }

            var cachedContentSummary = cacheById.GetValueOrDefault(group.Key);

            result[group.Key] = new LibraryItem(
                group.Key,
                group.First().ContentTitle,
                cachedContentSummary?.CoverImageUrl,
                0,
                0,
                group.Max(t => t.CreatedAtUtc),
                string.Empty,
                favoriteIds.Contains(group.Key),
                installedByContentId.GetValueOrDefault(group.Key),
                pendingByContentId.GetValueOrDefault(group.Key),
                cachedContentSummary?.Title,
                cachedContentSummary?.PersianTitle,
                ReleaseYear: cachedContentSummary?.ReleaseYear);
        }

        // Favorites that were never downloaded and have no task row.
        foreach (var contentId in favoriteIds)
        {
            if (result.ContainsKey(contentId))
            {
                continue;
            }

            // A favorite with no cached metadata has no title or cover to show, so it is left out
            // of the list entirely.
            if (!cacheById.TryGetValue(contentId, out var cachedContentSummary))
            {
                continue;
            }

            // MinValue as the date places these favorites after every dated item in the final
            // sort. The display title prefers the Persian title unless it is blank or whitespace.
            result[contentId] = new LibraryItem(
                contentId,
                string.IsNullOrWhiteSpace(cachedContentSummary.PersianTitle)
                    ? cachedContentSummary.Title
                    : cachedContentSummary.PersianTitle,
                cachedContentSummary.CoverImageUrl,
                0,
                0,
                DateTime.MinValue,
                string.Empty,
                IsFavorite: true,
                installedByContentId.GetValueOrDefault(contentId),
                pendingByContentId.GetValueOrDefault(contentId),
                cachedContentSummary.Title,
                cachedContentSummary.PersianTitle,
                ReleaseYear: cachedContentSummary.ReleaseYear);
        }

        // Installs with no download or favorite behind them.
        foreach (var game in installedGames)
        {
            // Installed games reach this pass only when no task or favorite already produced an
            // item. Their install time stands in for the download date and their install path for
            // the directory.
            if (result.ContainsKey(game.ContentId))
            {
                continue;
            }

            cacheById.TryGetValue(game.ContentId, out var cachedContentSummary);

            result[game.ContentId] = new LibraryItem(
                game.ContentId,
                game.ContentTitle,
                // External games use their fetched cover, the rest the catalog cover.
                game.IsExternal ? game.ExternalCoverPath : cachedContentSummary?.CoverImageUrl,
                0,
                0,
                game.InstalledAtUtc,
                game.InstallPath,
                IsFavorite: false,
                game,
                pendingByContentId.GetValueOrDefault(game.ContentId),
                cachedContentSummary?.Title,
                cachedContentSummary?.PersianTitle,
                ReleaseYear: cachedContentSummary?.ReleaseYear);
        }

        // The sort key is the latest task time, the install time, or MinValue, depending on which
        // pass created the item.
        return result.Values
            .OrderByDescending(i => i.LastDownloadedAtUtc)
            .ToList();
    }
}
