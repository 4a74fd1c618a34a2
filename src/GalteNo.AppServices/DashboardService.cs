/*
 * Answers each dashboard question with its own public method, reading only the stores that section
 * needs. Most game lists go through LoadContextAsync, which reads installed games, the content
 * cache, download tasks, translation profiles and play times into a per-call Context snapshot.
 * Context.ToGame then fills titles, covers, dates and flags by the same precedence for every list.
 * Attention and system status share ReadDisksAsync for free-space readings. The hardware detection
 * task is the only value kept between calls; every other call re-reads its stores.
 */
using System.Runtime.Versioning;
using GalteNo.Common.Results;
using GalteNo.Domain.Content;
using GalteNo.Domain.Downloads;
using GalteNo.Domain.Installation;
using GalteNo.Domain.Library;
using GalteNo.Domain.Settings;
using GalteNo.Domain.Translation;
using GalteNo.Installation;
using GalteNo.Storage;
using Microsoft.Extensions.Logging;

namespace GalteNo.AppServices;

/// <summary>
/// Gathers the dashboard's sections from the stores that already own each fact —
/// the library view, the play sessions, the download queue, the lifecycle operations,
/// the cache — and returns one summary per section rather than one blob, so a section
/// that cannot be read fails alone and leaves the rest in place.
/// </summary>
[SupportedOSPlatform("windows")]
internal sealed class DashboardService(
    IPlaySessionService playSessions,
    IInstalledGameRepository installed,
    IContentCacheRepository cache,
    IDownloadTaskRepository downloadTasks,
    IGameTranslationProfileRepository profiles,
    IFavoriteRepository favorites,
    ILibraryService library,
    IDownloadManagerService downloads,
    IGameLifecycleService lifecycle,
    IInstalledGameStateChecker stateChecker,
    IDiskSpaceService disk,
    ISettingsRepository settings,
    IHardwareDetectionService hardware,
    ILogger<DashboardService> logger,
    IMyGamesStateService arrangement,
    IContentDetailCacheRepository detailCache,
    IGameUpdateService updates) : IDashboardService
{
    /// <summary>
    /// Holds the first hardware detection task so later status calls await the same result instead
    /// of detecting again. A detection that fails or throws completes this task with null, and that
    /// null is kept as well.
    /// </summary>
    private Task<DetectedHardware?>? _hardwareOnce;

    /// <summary>
    /// Returns the cached detail's genres with blank entries dropped, each trimmed, then
    /// de-duplicated. Distinct runs after Trim, so [" RPG", "RPG", ""] becomes ["RPG"]; the
    /// comparison is case-sensitive. A missing detail gives an empty list. Any error except
    /// cancellation is logged at debug level and also yields an empty list, while cancellation
    /// propagates to the caller.
    /// </summary>
    public async Task<IReadOnlyList<string>> GetGenresAsync(int contentId, CancellationToken cancellationToken = default)
    {
        try
        {
            ContentDetail? detail = await detailCache.GetAsync(contentId, cancellationToken).ConfigureAwait(false);
            return detail?.Genres.Where(g => !string.IsNullOrWhiteSpace(g)).Select(g => g.Trim()).Distinct().ToList() ?? [];
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            logger.LogDebug(ex, "Genres of {ContentId} could not be read", contentId);
            return [];
        }
    }

    /// <summary>
    /// Order and length come from the play-session service. The Context snapshot is built only when
    /// that list is non-empty, which skips five store reads for an empty section.
    /// </summary>
    public async Task<IReadOnlyList<DashboardGame>> GetRecentlyPlayedAsync(
        int count, CancellationToken cancellationToken = default)
    {
        IReadOnlyList<GamePlaytime> recent =
            await playSessions.GetRecentGamesAsync(count, cancellationToken).ConfigureAwait(false);
        if (recent.Count == 0)
        {
            return [];
        }

        Context context = await LoadContextAsync(cancellationToken).ConfigureAwait(false);
        // Running ids are read after the context loads, so the running flags reflect the moment
        // the list is returned.
        IReadOnlySet<int> running = playSessions.GetRunningContentIds();
        return recent.Select(r => context.ToGame(r.ContentId, r.LastStartedAtUtc, r.Total,
            running.Contains(r.ContentId))).ToList();
    }

    public async Task<IReadOnlyList<DashboardGame>> GetMostPlayedAsync(
        int count, CancellationToken cancellationToken = default)
    {
        IReadOnlyList<GamePlaytime> top = await playSessions.GetMostPlayedAsync(count, cancellationToken).ConfigureAwait(false);
        if (top.Count == 0)
        {
            return [];
        }

        Context context = await LoadContextAsync(cancellationToken).ConfigureAwait(false);
        IReadOnlySet<int> running = playSessions.GetRunningContentIds();
        return top.Select(t => context.ToGame(t.ContentId, t.LastStartedAtUtc, t.Total,
            running.Contains(t.ContentId))).ToList();
    }

    /// <summary>
    /// The local bounds go to the session service unchanged; converting them and deciding the
    /// window edges is left to that service.
    /// </summary>
    public async Task<IReadOnlyList<DashboardGame>> GetPlayedInWindowAsync(
        DateTime fromLocal, DateTime toLocal, CancellationToken cancellationToken = default)
    {
        IReadOnlyList<GamePlaytime> played = await playSessions
            .GetGamesInWindowAsync(fromLocal, toLocal, cancellationToken)
            .ConfigureAwait(false);
        if (played.Count == 0)
        {
            return [];
        }

        Context context = await LoadContextAsync(cancellationToken).ConfigureAwait(false);
        IReadOnlySet<int> running = playSessions.GetRunningContentIds();
        return played
            .Select(p => context.ToGame(p.ContentId, p.LastStartedAtUtc, p.Total, running.Contains(p.ContentId)))
            .ToList();
    }

    /// <summary>
    /// Each figure comes from its own store read in sequence, so the numbers are not one consistent
    /// snapshot.
    /// </summary>
    public async Task<DashboardStats> GetStatsAsync(CancellationToken cancellationToken = default)
    {
        IReadOnlyList<InstalledGame> installedGames = await installed.GetAllAsync(cancellationToken).ConfigureAwait(false);
        TimeSpan total = await playSessions.GetTotalAsync(cancellationToken).ConfigureAwait(false);
        IReadOnlyList<LibraryItem> libraryItems = await library.GetLibraryAsync(cancellationToken).ConfigureAwait(false);
        IReadOnlyList<DownloadTaskView> all = await downloads.GetAllAsync(cancellationToken).ConfigureAwait(false);

        // One row per download attempt, so a game's many parts would read as a
        // many-file transfer unless each attempt is collapsed to its game first.
        int activeGroups = all.Where(t => t.Status == "Active")
            .Select(t => (t.ContentId, t.BoxTitle)).Distinct().Count();

        // Counts distinct (ContentId, BoxTitle) pairs across every status. Example: three Active
        // rows for content 7 box "A" plus one Error row for 7 box "B" give activeGroups 1 and
        // downloadCount 2.
        int downloadCount = all
            .Select(t => (t.ContentId, t.BoxTitle))
            .Distinct().Count();
        // Passes 100000 as the count, then counts only entries with at least one session, so a
        // ranked entry with zero sessions is not counted as played.
        IReadOnlyList<GamePlaytime> ranked =
            await playSessions.GetMostPlayedAsync(100000, cancellationToken).ConfigureAwait(false);
        int played = ranked.Count(g => g.SessionCount > 0);

        return new DashboardStats(
            installedGames.Count,
            total,
            libraryItems.Sum(i => i.TotalSizeBytes),
            activeGroups,
            downloadCount,
            played);
    }

    /// <summary>
    /// Collects five kinds of facts: operations, missing installs, failed downloads, disk readings
    /// and available updates. DashboardLogic.BuildAttention does the ranking and the ordering.
    /// </summary>
    public async Task<AttentionList> GetAttentionAsync(CancellationToken cancellationToken = default)
    {
        Context context = await LoadContextAsync(cancellationToken).ConfigureAwait(false);

        IReadOnlyList<InstallationOperation> operations = await lifecycle.GetOperationsAsync(cancellationToken).ConfigureAwait(false);

        IReadOnlyList<OperationFacts> operationFacts = operations
            .Select(o => new OperationFacts(o.Id, o.ContentId, context.TitleOf(o.ContentId, o.ContentTitle), o.State, o.ErrorMessage))
            .ToList();

        var missing = new List<(int ContentId, string Title)>();
        foreach (InstalledGame game in context.Installed.Values)
        {
            // Checks run one game at a time, so the call grows with the number of installed games;
            // any failure result lists the game as missing.
            Result state = await stateChecker.CheckAsync(game, cancellationToken).ConfigureAwait(false);
            if (state.IsFailure)
            {
                missing.Add((game.ContentId, context.TitleOf(game.ContentId, game.ContentTitle)));
            }
        }

        IReadOnlyList<DownloadTaskView> taskViews =
            await downloads.GetAllAsync(cancellationToken).ConfigureAwait(false);
        // Error rows are grouped by ContentId alone, unlike the stats counts, so one game yields
        // one entry however many parts failed. The message is the first non-blank error in row
        // order, or null when every message is blank.
        var failed = taskViews
            .Where(t => t.Status == "Error")
            .GroupBy(t => t.ContentId)
            .Select(g => new FailedDownload(
                g.Key,
                context.TitleOf(g.Key, g.First().ContentTitle),
                g.Select(t => t.ErrorMessage).FirstOrDefault(m => !string.IsNullOrWhiteSpace(m))))
            .ToList();

        IReadOnlyList<DiskReading> disks = await ReadDisksAsync(cancellationToken).ConfigureAwait(false);

        var newer = new List<(int ContentId, string Title, string AvailableVersion)>();
        IReadOnlyList<LibraryItem> libraryItems = await library.GetLibraryAsync(cancellationToken).ConfigureAwait(false);
        // Uses the update service's cached latest versions for every library item; an item without
        // an entry gets null from GetValueOrDefault.
        IReadOnlyDictionary<int, string> cachedVersions = await updates.GetCachedLatestAsync(
            libraryItems.Select(i => i.ContentId), cancellationToken).ConfigureAwait(false);
        // Only items that are installed or have at least one completed part can be reported as
        // outdated.
        foreach (LibraryItem item in libraryItems.Where(i => i.InstalledGame is not null || i.CompletedPartsCount > 0))
        {
            // Gathers every version-like string recorded for the item: the installed version, the
            // source box title, then each downloaded box title. The first two may be null.
            IReadOnlyList<string> recorded = new List<string?>
            {
                item.InstalledGame?.InstalledVersion, item.InstalledGame?.SourceBoxTitle,
            }.Concat(item.DownloadedBoxTitles ?? []).ToList();
            UpdateAwareness.Result awareness = UpdateAwareness.Evaluate(recorded, cachedVersions.GetValueOrDefault(item.ContentId));
            // Both conditions must hold, so an item is never listed without a concrete cached
            // version to show beside it.
            if (awareness.Available && cachedVersions.TryGetValue(item.ContentId, out string? version))
            {
                newer.Add((item.ContentId, context.TitleOf(item.ContentId, item.ContentTitle), version));
            }
        }

        // No cap: everything that needs the user is here, ranked blocker first.
        // Truncating to the first five hid exactly the items that did not fail —
        // updates and disk warnings — behind failures alphabetically before them.
        return DashboardLogic.BuildAttention(
            operationFacts,
            missing,
            failed,
            disks.Select(d => new DiskFacts(d.Label, d.FreeMegabytes)),
            newer,
            int.MaxValue);
    }

    public async Task<IReadOnlyList<DashboardGame>> GetFavoritesAsync(
        int max, CancellationToken cancellationToken = default)
    {
        // With no favorites, the context is never loaded.
        IReadOnlySet<int> ids = await favorites.GetAllContentIdsAsync(cancellationToken).ConfigureAwait(false);
        if (ids.Count == 0)
        {
            return [];
        }

        Context context = await LoadContextAsync(cancellationToken).ConfigureAwait(false);
        IReadOnlySet<int> running = playSessions.GetRunningContentIds();

        // A favorite with no play record gets null last-played and zero total; ToGame then falls
        // back to the installed game's LastPlayedAtUtc.
        return ids.Select(id =>
            {
                GamePlaytime? playtime = context.PlayTimes.GetValueOrDefault(id);
                return context.ToGame(id, playtime?.LastStartedAtUtc, playtime?.Total ?? TimeSpan.Zero,
                    running.Contains(id));
            })
            .OrderBy(g => g.Title, StringComparer.CurrentCulture)
            .Take(Math.Max(0, max))
            .ToList();
    }

    /// <summary>
    /// Builds one added date per game from installs and completed downloads, then returns the
    /// newest first, capped at max.
    /// </summary>
    public async Task<IReadOnlyList<DashboardGame>> GetRecentlyAddedAsync(
        int max, CancellationToken cancellationToken = default)
    {
        Context context = await LoadContextAsync(cancellationToken).ConfigureAwait(false);
        IReadOnlySet<int> running = playSessions.GetRunningContentIds();

        // The later of the two dates — a retried install keeps its game, the arrival
        // moves — so "new to me" reads the record rather than either field alone.
        var addedAt = new Dictionary<int, DateTime>();
        foreach (InstalledGame game in context.Installed.Values)
        {
            addedAt[game.ContentId] = game.InstalledAtUtc;
        }

        // A completed download replaces the install date only when it is later. Example: installed
        // on day 1 and a download created on day 3 give day 3; a download created before the
        // install keeps the install date.
        foreach (DownloadTaskInfo download in context.CompletedDownloads)
        {
            if (!addedAt.TryGetValue(download.ContentId, out DateTime when) || download.CreatedAtUtc > when)
            {
                addedAt[download.ContentId] = download.CreatedAtUtc;
            }
        }

        // A negative max becomes 0 and returns an empty list. AddedAtUtc is overwritten with the
        // merged date because ToGame's own value prefers the install date.
        return addedAt
            .OrderByDescending(kv => kv.Value)
            .Take(Math.Max(0, max))
            .Select(kv =>
            {
                GamePlaytime? playtime = context.PlayTimes.GetValueOrDefault(kv.Key);
                return context.ToGame(kv.Key, playtime?.LastStartedAtUtc, playtime?.Total ?? TimeSpan.Zero,
                    running.Contains(kv.Key)) with
                {
                    AddedAtUtc = kv.Value,
                };
            })
            .ToList();
    }

    /// <summary>
    /// Same merged added-date rule as GetRecentlyAddedAsync, with hidden games and anything ever
    /// launched or played filtered out.
    /// </summary>
    public async Task<IReadOnlyList<DashboardGame>> GetPlayNextAsync(
        int max, CancellationToken cancellationToken = default)
    {
        Context context = await LoadContextAsync(cancellationToken).ConfigureAwait(false);
        MyGamesState state = await arrangement.GetAsync(cancellationToken).ConfigureAwait(false);
        // Hidden ids come from the saved My Games arrangement.
        var hidden = state.HiddenIds.ToHashSet();
        IReadOnlySet<int> running = playSessions.GetRunningContentIds();

        // One date per game, the later of the two: a reinstalled game went back in
        // the library "now", a game bought but never installed was still added then.
        var addedAt = new Dictionary<int, DateTime>();
        foreach (InstalledGame game in context.Installed.Values)
        {
            addedAt[game.ContentId] = game.InstalledAtUtc;
        }

        foreach (DownloadTaskInfo download in context.CompletedDownloads)
        {
            if (!addedAt.TryGetValue(download.ContentId, out DateTime when) || download.CreatedAtUtc > when)
            {
                addedAt[download.ContentId] = download.CreatedAtUtc;
            }
        }

        return addedAt
            .Where(kv => !hidden.Contains(kv.Key))
            // Unplayed means neither a recorded session nor ever having launched.
            .Where(kv =>
            {
                GamePlaytime? playtime = context.PlayTimes.GetValueOrDefault(kv.Key);
                // A session's start time wins; otherwise the installed record's LastPlayedAtUtc
                // counts as a launch.
                DateTime? launched = playtime?.LastStartedAtUtc
                    ?? (context.Installed.TryGetValue(kv.Key, out InstalledGame? game)
                        ? game.LastPlayedAtUtc : null);
                return launched is null && (playtime?.Total ?? TimeSpan.Zero) == TimeSpan.Zero;
            })
            .OrderByDescending(kv => kv.Value)
            .Take(Math.Max(0, max))
            .Select(kv => context.ToGame(kv.Key, null, TimeSpan.Zero, running.Contains(kv.Key)) with { AddedAtUtc = kv.Value })
            .ToList();
    }

    public async Task<TranslationSummary> GetTranslationSummaryAsync(
        CancellationToken cancellationToken = default)
    {
        IReadOnlyList<GameTranslationProfile> allProfiles = await profiles.GetAllAsync(cancellationToken).ConfigureAwait(false);
        AppSettings app = await settings.GetAsync(cancellationToken).ConfigureAwait(false);

        // Uses the same rule as Context.Translated: a profile counts when it is enabled or has a
        // capture region.
        int configured = allProfiles.Count(p => p.Enabled || p.CaptureRegion is not null);
        return new TranslationSummary(configured, app.TranslationFeatureEnabled);
    }

    /// <summary>
    /// Disks are read fresh on each call, while hardware comes from the shared detection task.
    /// </summary>
    public async Task<SystemStatus> GetSystemStatusAsync(CancellationToken cancellationToken = default)
    {
        IReadOnlyList<DiskReading> disks = await ReadDisksAsync(cancellationToken).ConfigureAwait(false);
        DetectedHardware? machine = await GetHardwareAsync().ConfigureAwait(false);
        return new SystemStatus(disks, machine);
    }

    public async Task<IReadOnlyList<DashboardGame>> GetRecommendationsAsync(
        int max, CancellationToken cancellationToken = default)
    {
        // An empty catalogue returns at once, without loading the context or favorites.
        IReadOnlyList<ContentSummary> catalogue = await cache.GetAllAsync(cancellationToken).ConfigureAwait(false);
        if (catalogue.Count == 0)
        {
            return [];
        }

        Context context = await LoadContextAsync(cancellationToken).ConfigureAwait(false);
        IReadOnlySet<int> favoriteIds = await favorites.GetAllContentIdsAsync(cancellationToken).ConfigureAwait(false);

        // Owned, downloaded or already starred — the thing the user favorited must
        // not be in the list asked to suggest what to favorite next.
        var ownedIds = context.Installed.Keys
            .Concat(context.CompletedDownloads.Select(t => t.ContentId))
            .Concat(favoriteIds)
            .ToHashSet();

        // Owned ids that are missing from the catalogue drop out here, because only catalogue
        // summaries can be compared.
        IReadOnlyList<ContentSummary> owned = catalogue.Where(c => ownedIds.Contains(c.Id)).ToList();
        // Both the choice and the count limit are left to DashboardLogic.Recommend.
        IReadOnlyList<ContentSummary> chosen = DashboardLogic.Recommend(owned, catalogue, max);

        return chosen.Select(c =>
        {
            // Built straight from the catalogue summary rather than through ToGame: no play data,
            // and the installed, running and translated flags are all false. The Persian title is
            // shown when it is non-blank.
            return new DashboardGame(
                c.Id,
                string.IsNullOrWhiteSpace(c.PersianTitle) ? c.Title : c.PersianTitle,
                c.CoverImageUrl,
                null,
                TimeSpan.Zero,
                false,
                false,
                false,
                OriginalTitle: c.Title,
                PersianName: string.IsNullOrWhiteSpace(c.PersianTitle) ? null : c.PersianTitle,
                ReleaseYear: c.ReleaseYear);
        }).ToList();
    }

    /// <summary>
    /// Always tries the download folder. The install folder is read only when it is set and its
    /// root differs, ignoring case; D:\Games and d:\Downloads share a root and give a single
    /// reading. The list can be empty.
    /// </summary>
    private async Task<IReadOnlyList<DiskReading>> ReadDisksAsync(CancellationToken cancellationToken)
    {
        AppSettings value = await settings.GetAsync(cancellationToken).ConfigureAwait(false);

        var readings = new List<DiskReading>();
        ReadDisk("درایو دانلود", value.DownloadFolder);
        if (!string.IsNullOrWhiteSpace(value.InstallFolder) &&
            !string.Equals(Path.GetPathRoot(value.InstallFolder), Path.GetPathRoot(value.DownloadFolder),
                StringComparison.OrdinalIgnoreCase))
        {
            ReadDisk("درایو نصب", value.InstallFolder);
        }

        return readings;

        // A blank path is skipped without logging. IO, argument and access errors are logged at
        // debug level and leave that reading out. Any other exception propagates to the caller.
        void ReadDisk(string label, string path)
        {
            if (string.IsNullOrWhiteSpace(path))
            {
                return;
            }

            try
            {
                double megabytes = disk.GetFreeSpaceMb(path);
                readings.Add(new DiskReading(label, megabytes, DashboardLogic.ClassifyDisk(megabytes)));
            }
            catch (Exception ex) when (ex is IOException or ArgumentException or UnauthorizedAccessException)
            {
                logger.LogDebug(ex, "Could not read free space for {Label}", label);
            }
        }
    }

    /// <summary>
    /// Runs detection on the thread pool without the caller's token, so cancelling a status call
    /// does not stop detection. A failure result maps to null.
    /// </summary>
    private Task<DetectedHardware?> GetHardwareAsync()
        => _hardwareOnce ??= Task.Run<DetectedHardware?>(async () =>
        {
            try
            {
                Result<DetectedHardware> machine = await hardware.DetectAsync().ConfigureAwait(false);
                return machine.IsSuccess ? machine.Value : null;
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                logger.LogWarning(ex, "Hardware detection failed");
                return null;
            }
        });

    /// <summary>
    /// Reads the five stores one after another and indexes them by content id.
    /// </summary>
    private async Task<Context> LoadContextAsync(CancellationToken cancellationToken)
    {
        IReadOnlyList<InstalledGame> installedList = await installed.GetAllAsync(cancellationToken).ConfigureAwait(false);

        // ToDictionary requires each ContentId to appear once; a duplicate throws
        // ArgumentException and fails the whole section.
        Dictionary<int, InstalledGame> installedById = installedList.ToDictionary(g => g.ContentId);

        IReadOnlyList<ContentSummary> cachedList = await cache.GetAllAsync(cancellationToken).ConfigureAwait(false);

        Dictionary<int, ContentSummary> cacheById = cachedList.ToDictionary(c => c.Id);

        IReadOnlyList<DownloadTaskInfo> tasks = await downloadTasks.GetAllAsync(cancellationToken).ConfigureAwait(false);

        IReadOnlyList<GameTranslationProfile> allProfiles = await profiles.GetAllAsync(cancellationToken).ConfigureAwait(false);

        // Greatest first for every caller: taking the tail of an ascending order
        // was “least played”, which read like a ranking and was none.
        IReadOnlyList<GamePlaytime> times =
            await playSessions.GetMostPlayedAsync(int.MaxValue, cancellationToken).ConfigureAwait(false);
        // Play times are keyed by ContentId under the same one-entry-per-id rule.
        Dictionary<int, GamePlaytime> playTimes = times.ToDictionary(p => p.ContentId);

        // Keeps only tasks whose status is "Complete" as completed downloads. For covers it takes
        // the first task per content that has a non-empty cover URL, in repository order.
        return new Context(
            installedById,
            cacheById,
            tasks.Where(t => t.Status == "Complete").ToList(),
            tasks.Where(t => !string.IsNullOrEmpty(t.CoverImageUrl))
                .GroupBy(t => t.ContentId)
                .ToDictionary(g => g.Key, g => g.First().CoverImageUrl!),
            allProfiles.Where(p => p.Enabled || p.CaptureRegion is not null)
                .Select(p => p.ContentId)
                .ToHashSet(),
            playTimes);
    }

    /// <summary>
    /// Holds one call's snapshot of the stores; its lookups never reach the stores again.
    /// </summary>
    private sealed record Context(
        Dictionary<int, InstalledGame> Installed,
        Dictionary<int, ContentSummary> Cache,
        List<DownloadTaskInfo> CompletedDownloads,
        Dictionary<int, string> TaskCovers,
        HashSet<int> Translated,
        Dictionary<int, GamePlaytime> PlayTimes)
    {
        /// <summary>
        /// Title precedence: a cached entry's Persian title when non-blank, else that entry's
        /// Title. Without a cached entry it tries the given fallback, then the installed record's
        /// title, then a placeholder built from the id.
        /// </summary>
        public string TitleOf(int contentId, string? fallback)
        {
            if (Cache.TryGetValue(contentId, out ContentSummary? cached))
            {
                return string.IsNullOrWhiteSpace(cached.PersianTitle) ? cached.Title : cached.PersianTitle;
            }
            if (!string.IsNullOrWhiteSpace(fallback))
            {
                return fallback;
            }
            return Installed.TryGetValue(contentId, out InstalledGame? game) ? game.ContentTitle : $"بازی #{contentId}";
        }

        public DashboardGame ToGame(int contentId, DateTime? lastPlayed, TimeSpan total, bool running)
        {
            // The cached cover wins when non-blank; otherwise the first task cover; otherwise
            // null.
            string? cover = Cache.TryGetValue(contentId, out ContentSummary? cached)
                && !string.IsNullOrWhiteSpace(cached.CoverImageUrl)
                    ? cached.CoverImageUrl
                    : TaskCovers.GetValueOrDefault(contentId);

            Cache.TryGetValue(contentId, out ContentSummary? detailed);
            Installed.TryGetValue(contentId, out InstalledGame? game);
            // TitleOf gets no fallback here, so list titles come only from the cache, the
            // installed record or the placeholder. AddedAtUtc is the install date, else the latest
            // completed download's creation time. With neither it is null, because Max over an
            // empty sequence of nullable values returns null.
            return new DashboardGame(
                contentId,
                TitleOf(contentId, null),
                cover,
                lastPlayed ?? game?.LastPlayedAtUtc,
                total,
                Installed.ContainsKey(contentId),
                running,
                Translated.Contains(contentId),
                OriginalTitle: string.IsNullOrWhiteSpace(detailed?.Title) ? game?.ContentTitle : detailed.Title,
                PersianName: string.IsNullOrWhiteSpace(detailed?.PersianTitle) ? null : detailed.PersianTitle,
                ReleaseYear: detailed?.ReleaseYear,
                AddedAtUtc: game?.InstalledAtUtc ?? CompletedDownloads.Where(t => t.ContentId == contentId).Max(t => (DateTime?)t.CreatedAtUtc));
        }
    }
}
