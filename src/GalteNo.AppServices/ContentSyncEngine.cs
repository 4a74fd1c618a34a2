/*
 * Copies the feed into the local content cache page by page, saving a sync state after each page
 * so an interrupted first full sync resumes where it stopped. Once the saved state records a
 * completed full sync, later runs fetch only the first page and upsert it. A run that finds
 * another already in progress returns at once instead of queueing. Progress and API failures are
 * published as status messages through the messenger rather than thrown, and an API failure ends
 * the run with the saved state left as it was.
 */
using System;
using GalteNo.AppServices.Messages;
using GalteNo.Api;
using GalteNo.Common.Results;
using GalteNo.Domain.Sync;
using GalteNo.Storage;

namespace GalteNo.AppServices;

/// <summary>
/// Keeps the local content cache in step with the site.
///
/// Nothing that reads from the cache waits on it: progress is published and
/// persisted between pages, and a failure simply leaves the next run to pick
/// up where this one stopped.
/// </summary>
internal sealed class ContentSyncEngine : IContentSyncEngine, IDisposable
{
    private readonly ILorvedexFeedApiClient _apiClient;
    private readonly IContentCacheRepository _contentCacheRepository;
    private readonly ISyncStateRepository _syncStateRepository;
    private readonly IAppMessenger _messenger;
    private readonly SemaphoreSlim _syncLock = new(1, 1);
    private const int PageSize = 20;
    private static readonly TimeSpan ThrottleDelay = TimeSpan.FromMilliseconds(400);

    public ContentSyncEngine(
        ILorvedexFeedApiClient apiClient,
        IContentCacheRepository contentCacheRepository,
        ISyncStateRepository syncStateRepository,
        IAppMessenger messenger)
    {
        _apiClient = apiClient;
        _contentCacheRepository = contentCacheRepository;
        _syncStateRepository = syncStateRepository;
        _messenger = messenger;
    }

    public async Task RunAsync(CancellationToken cancellationToken = default)
    {
        // A zero timeout means a concurrent call skips this run entirely rather than waiting for
        // the current one.
        if (!await _syncLock.WaitAsync(0, cancellationToken).ConfigureAwait(false))
        {
            return;
        }

        try
        {
            var previousState = await _syncStateRepository.GetAsync(cancellationToken).ConfigureAwait(false);
            // A saved state with any version other than 1 is discarded, which restarts the full
            // sync from the beginning. Full-sync saves always write 1, and incremental saves copy
            // it forward.
            if (previousState.SyncVersion != 1)
            {
                previousState = SyncState.NotStarted;
            }

            // A full sync keeps being resumed on each run until a page is saved with the complete
            // phase.
            if (previousState.Phase != "FullSyncComplete")
            {
                await RunFullSyncAsync(previousState, cancellationToken).ConfigureAwait(false);

                return;
            }

            await RunIncrementalSyncAsync(previousState, cancellationToken).ConfigureAwait(false);
        }
        finally
        {
            _syncLock.Release();
        }
    }

    private async Task RunFullSyncAsync(SyncState state, CancellationToken cancellationToken)
    {
        // A stored page below 1 starts from page 1.
        var currentPage = Math.Max(1, state.CurrentPage);
        int? totalPages = state.TotalPages;

        Report("FullSyncInProgress", "در حال آماده‌سازی کتابخانه‌ی Lorvedex...", currentPage, totalPages);
        // Saving the in-progress phase before the first request makes an interrupted run resume as
        // a full sync.
        await _syncStateRepository.SaveAsync(state with { Phase = "FullSyncInProgress", CurrentPage = currentPage }, cancellationToken).ConfigureAwait(false);

        while (!cancellationToken.IsCancellationRequested)
        {
            var result = await _apiClient.GetLatestPostsAsync(
                new FeedQueryOptions { Page = currentPage, Limit = PageSize },
                cancellationToken).ConfigureAwait(false);

            if (result.IsFailure)
            {
                Report("FullSyncInProgress", "همگام‌سازی موقتاً متوقف شد: " + result.Error.Message, currentPage, totalPages);

                return;
            }

            var page = result.Value;
            // The page count is re-read from every response, so a feed that grows or shrinks
            // mid-sync is followed.
            totalPages = page.Pagination.LastPage;
            await _contentCacheRepository.UpsertRangeAsync(page.Items, cancellationToken).ConfigureAwait(false);

            // With a last page of 3, page 2 is not done and page 3 is. A missing last page
            // compares against 0, so the first page fetched ends the sync.
            var isDone = currentPage >= (totalPages ?? 0);
            currentPage++;
            // The saved page is already the next one to fetch: after page 2 of 3 it is 3, and on
            // completion it is one past the last. The full-sync timestamp is stamped only on
            // completion, and the other timestamps carry over.
            await _syncStateRepository.SaveAsync(new SyncState(
                isDone ? "FullSyncComplete" : "FullSyncInProgress",
                currentPage,
                totalPages,
                isDone ? DateTime.UtcNow : state.LastFullSyncAtUtc,
                state.LastIncrementalSyncAtUtc,
                state.LastContentPublishedAt,
                1), cancellationToken).ConfigureAwait(false);

            if (isDone)
            {
                // The page just finished is reported, not the incremented one.
                Report("FullSyncComplete", "کتابخانه به‌روز است.", currentPage - 1, totalPages);

                return;
            }

            Report("FullSyncInProgress", $"در حال همگام‌سازی محتوا... (صفحه‌ی {currentPage - 1} از {totalPages})", currentPage, totalPages);
            // The pause comes only between pages and is skipped after the final page.
            await Task.Delay(ThrottleDelay, cancellationToken).ConfigureAwait(false);
        }
    }

    private async Task RunIncrementalSyncAsync(SyncState state, CancellationToken cancellationToken)
    {
        Report("IncrementalSyncInProgress", "در حال بررسی به‌روزرسانی...", null, null);

        // Only the first page of PageSize items is fetched and upserted.
        var result = await _apiClient.GetLatestPostsAsync(
            new FeedQueryOptions { Page = 1, Limit = PageSize },
            cancellationToken).ConfigureAwait(false);

        if (result.IsFailure)
        {
            Report("IncrementalSyncFailed", "بررسی به‌روزرسانی با خطا مواجه شد: " + result.Error.Message, null, null);

            return;
        }

        await _contentCacheRepository.UpsertRangeAsync(result.Value.Items, cancellationToken).ConfigureAwait(false);
        // Only the incremental timestamp changes; phase, page and version carry over from the
        // loaded state.
        await _syncStateRepository.SaveAsync(state with { LastIncrementalSyncAtUtc = DateTime.UtcNow }, cancellationToken).ConfigureAwait(false);
        Report("Idle", "کتابخانه به‌روز است.", null, null);
    }

    /// <summary>
    /// Every status change becomes a message on the messenger, which is how readers learn of
    /// progress without waiting on the engine.
    /// </summary>
    private void Report(string phase, string message, int? currentPage, int? totalPages) =>
        _messenger.Publish(new ContentSyncStatusChangedMessage(new SyncStatus(phase, message, currentPage, totalPages)));

    public void Dispose() => _syncLock.Dispose();
}
