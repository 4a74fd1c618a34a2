using Microsoft.Extensions.Logging;
using GalteNo.Api;
using GalteNo.AppServices.Messages;
using GalteNo.Common.Results;
using GalteNo.Domain.Content;
using GalteNo.Storage;

namespace GalteNo.AppServices;

/// <summary>
/// Brings the cached copy of the catalog up to date.
///
/// Two phases, in order:
/// 1. newest pages, so posts made since the last sync appear,
/// 2. one-at-a-time fetches for whatever the user holds locally (downloads, installs,
///    favorites) that the cache does not know,
///
/// each result stored with <see cref="IContentCacheRepository.UpsertRangeAsync"/>.
/// </summary>
internal sealed class LightContentSyncService : ILightContentSyncService, IDisposable
{
    /// <summary>
    /// How far back the rolling refresh looks each run: ten pages of 20 posts.
    /// </summary>
    internal const int LatestCount = 200;

    /// <summary>
    /// Normal gap between syncs when nothing local is missing from the cache.
    /// </summary>
    internal static readonly TimeSpan MinimumInterval = TimeSpan.FromHours(6);

    /// <summary>A cap on one-at-a-time fetches per run, so a large backlog cannot stall startup.</summary>
    internal const int MaxDetailFetches = 40;

    /// <summary>
    /// Shorter gap that applies while local IDs are still absent from the cache, so they are
    /// retried sooner.
    /// </summary>
    internal static readonly TimeSpan MissingRetryInterval = TimeSpan.FromMinutes(30);

    private const int PageSize = 20;

    /// <summary>
    /// Pause between API calls, after each page and after each single fetch.
    /// </summary>
    private static readonly TimeSpan Throttle = TimeSpan.FromMilliseconds(300);

    private readonly ILorvedexFeedApiClient _api;
    private readonly IContentCacheRepository _cache;
    private readonly IInstalledGameRepository _installed;
    private readonly IDownloadTaskRepository _downloads;
    private readonly IFavoriteRepository _favorites;
    private readonly IAppConfigRepository _config;
    private readonly IAppMessenger _messenger;
    private readonly TimeProvider _time;
    private readonly ILogger<LightContentSyncService> _logger;
    /// <summary>
    /// Gate with one slot; RunAsync tries it without waiting, so overlapping callers return at
    /// once.
    /// </summary>
    private readonly SemaphoreSlim _running = new(1, 1);

    public LightContentSyncService(
        ILorvedexFeedApiClient api,
        IContentCacheRepository cache,
        IInstalledGameRepository installed,
        IDownloadTaskRepository downloads,
        IFavoriteRepository favorites,
        IAppConfigRepository config,
        IAppMessenger messenger,
        TimeProvider time,
        ILogger<LightContentSyncService> logger)
    {
        _api = api;
        _cache = cache;
        _installed = installed;
        _downloads = downloads;
        _favorites = favorites;
        _config = config;
        _messenger = messenger;
        _time = time;
        _logger = logger;
    }

    public async Task RunAsync(CancellationToken cancellationToken = default)
    {
        // At most one run at a time. A second caller simply does nothing rather than
        // doubling traffic.
        if (!await _running.WaitAsync(0, cancellationToken).ConfigureAwait(false))
        {
            return;
        }

        try
        {
            await RunCoreAsync(cancellationToken).ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            // Cancelled; leave the stored marker alone so the next run is not delayed.
        }
        catch (Exception ex)
        {
            // Deliberately swallowed: the cached copy stays in use.
            _logger.LogWarning(ex, "Content refresh failed; keeping what is cached");
        }
        finally
        {
            _running.Release();
        }
    }

    public void Dispose()
    {
        _running.Dispose();
    }

    private async Task RunCoreAsync(CancellationToken cancellationToken)
    {
        var now = _time.GetUtcNow().UtcDateTime;
        var last = await _config.GetLastContentSyncAtAsync(cancellationToken).ConfigureAwait(false);
        // The missing list is worked out before the run decision, because having missing IDs
        // shortens the interval ShouldRun uses.
        var localIds = await LocalIdsAsync(cancellationToken).ConfigureAwait(false);
        var cached = (await _cache.GetAllAsync(cancellationToken).ConfigureAwait(false))
            .Select(c => c.Id).ToHashSet();
        var missing = SelectMissing(localIds, cached, MaxDetailFetches);

        if (!ShouldRun(last, now, MinimumInterval, MissingRetryInterval, missing.Count > 0))
        {
            return;
        }

        _messenger.Publish(new Messages.ContentSyncStatusChangedMessage(
            new SyncStatus("LightSyncInProgress", "در حال به‌روزرسانی عنوان‌ها و کاورها...")));

        // 200 / 20 gives 10 pages at most per run.
        var pages = LatestCount / PageSize;
        // Only a run that actually reached the feed may bump the timestamp.
        var anyPage = false;

        for (var page = 1; page <= pages; page++)
        {
            var result = await _api.GetLatestPostsAsync(
                new FeedQueryOptions { Page = page, Limit = PageSize }, cancellationToken).ConfigureAwait(false);

            // The first failed page stops the page loop; pages already stored stay in the cache.
            if (result.IsFailure)
            {
                _logger.LogInformation("Content refresh stopped at page {Page}: {Code}", page, result.Error.Code);
                break;
            }

            anyPage = true;
            await _cache.UpsertRangeAsync(result.Value.Items, cancellationToken).ConfigureAwait(false);

            foreach (var item in result.Value.Items)
            {
                // Adding fetched IDs to the set keeps the recomputed missing list from refetching
                // items the pages already brought in.
                cached.Add(item.Id);
            }

            // Stops early when the feed reports fewer pages than the limit.
            if (page >= result.Value.Pagination.LastPage)
            {
                break;
            }

            await Task.Delay(Throttle, _time, cancellationToken).ConfigureAwait(false);
        }

        // Recompute after the page loop: a backlog that just came in may already be here.
        missing = SelectMissing(localIds, cached, MaxDetailFetches);

        foreach (var contentId in missing)
        {
            var detail = await _api.GetPostByIdAsync(contentId, cancellationToken).ConfigureAwait(false);

            if (detail.IsFailure)
            {
                // The first failed detail fetch ends this phase; remaining IDs wait for a later
                // run.
                break;
            }

            await _cache.UpsertRangeAsync([ToSummary(detail.Value)], cancellationToken).ConfigureAwait(false);
            anyPage = true;
            await Task.Delay(Throttle, _time, cancellationToken).ConfigureAwait(false);
        }

        if (anyPage)
        {
            // The stored time is the run's start, not its end, so the next interval is measured
            // from when this run began.
            await _config.SetLastContentSyncAtAsync(now, cancellationToken).ConfigureAwait(false);
        }

        _messenger.Publish(new Messages.ContentSyncStatusChangedMessage(
            new SyncStatus("LightSyncComplete", "عنوان‌ها و کاورها به‌روز است.")));
    }

    private async Task<IReadOnlyList<int>> LocalIdsAsync(CancellationToken cancellationToken)
    {
        var ids = new HashSet<int>();

        foreach (var game in await _installed.GetAllAsync(cancellationToken).ConfigureAwait(false))
        {
            ids.Add(game.ContentId);
        }

        foreach (var task in await _downloads.GetAllAsync(cancellationToken).ConfigureAwait(false))
        {
            ids.Add(task.ContentId);
        }

        foreach (var id in await _favorites.GetAllContentIdsAsync(cancellationToken).ConfigureAwait(false))
        {
            ids.Add(id);
        }

        // Sorted ascending to match SelectMissing's lowest-first order.
        return ids.OrderBy(i => i).ToList();
    }

    /// <summary>
    /// The local IDs the cache does not hold, lowest first, capped at <paramref name="max"/>.
    /// </summary>
    internal static IReadOnlyList<int> SelectMissing(
        IEnumerable<int> localIds,
        IReadOnlySet<int> cachedIds,
        int max)
    {
        // Zero and negative IDs are never fetched. A negative max is treated as zero, giving an
        // empty list.
        return localIds
            .Distinct()
            .Where(id => id > 0 && !cachedIds.Contains(id))
            .OrderBy(id => id)
            .Take(Math.Max(0, max))
            .ToList();
    }

    /// <summary>Whether a sync should actually run: never synced, overdue, or due for a retry of missing IDs.</summary>
    internal static bool ShouldRun(DateTime? lastUtc, DateTime nowUtc, TimeSpan minimumInterval, TimeSpan missingRetryInterval, bool hasMissing)
    {
        if (lastUtc is null)
        {
            return true;
        }

        // A stored timestamp from the future (clock moved back) must not wedge the sync.
        if (lastUtc.Value > nowUtc)
        {
            return true;
        }

        // Example: last sync 1 hour ago with missing IDs gives true (1 h ≥ 30 min); with nothing
        // missing it gives false (below 6 h).
        return nowUtc - lastUtc.Value >= (hasMissing ? missingRetryInterval : minimumInterval);
    }

    internal static ContentSummary ToSummary(ContentDetail detail)
    {
        return new ContentSummary
        {
            Id = detail.Id,
            Title = detail.Title,
            PersianTitle = detail.PersianTitle,
            Type = detail.Type,
            CoverImageUrl = detail.CoverImageUrl,
            ReleaseYear = detail.ReleaseYear,
            Platforms = detail.Platforms,
            Features = detail.Features
        };
    }
}
