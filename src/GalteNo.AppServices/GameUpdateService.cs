using System.Globalization;
using GalteNo.Storage;

namespace GalteNo.AppServices;

/// <summary>
/// The latest game box of each catalogue entry, read from the cached details; a refresh fetches the
/// details again (which stores them) when the last check is older than <see cref="FreshFor"/>, and
/// tells the player when a game they have gets a newer build.
/// </summary>
internal sealed class GameUpdateService(
    IContentDetailService details,
    IContentDetailCacheRepository detailCache,
    IKeyValueRepository keyValues,
    ILibraryService library,
    INotificationService notifications,
    TimeProvider clock) : IGameUpdateService
{
    public static readonly TimeSpan FreshFor = TimeSpan.FromHours(6);

    public async Task<IReadOnlyDictionary<int, string>> GetCachedLatestAsync(
        IEnumerable<int> contentIds, CancellationToken cancellationToken = default)
    {
        var latest = new Dictionary<int, string>();
        foreach (var id in contentIds.Distinct())
        {
            if (await CachedLatestAsync(id, cancellationToken).ConfigureAwait(false) is { } title)
                latest[id] = title;
        }

        return latest;
    }

    public async Task<int> RefreshAsync(IEnumerable<int> contentIds, bool force = false, CancellationToken cancellationToken = default)
    {
        var changed = 0;
        IReadOnlyList<LibraryItem>? items = null;
        var now = clock.GetUtcNow().UtcDateTime;
        foreach (var id in contentIds.Distinct().Where(i => i > 0))
        {
            var key = "game-update-checked:" + id.ToString(CultureInfo.InvariantCulture);
            var checkedAt = await keyValues.GetAsync(key, cancellationToken).ConfigureAwait(false);
            if (!force && DateTime.TryParse(checkedAt, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out var at)
                && now - at < FreshFor)
                continue;

            var before = await CachedLatestAsync(id, cancellationToken).ConfigureAwait(false);
            var fetched = await details.GetDetailAsync(id, cancellationToken).ConfigureAwait(false);
            if (fetched.IsFailure)
                continue;

            await keyValues.SetAsync(key, now.ToString("O", CultureInfo.InvariantCulture), cancellationToken).ConfigureAwait(false);
            if (UpdateAwareness.LatestBoxTitle(fetched.Value.DownloadBoxes) is not { } after)
                continue;
            if (after != before)
                changed++;

            // Only a game on this computer can be out of date; the notice is kept once per build.
            items ??= await library.GetLibraryAsync(cancellationToken).ConfigureAwait(false);
            if (items.FirstOrDefault(i => i.ContentId == id) is { } item
                && (item.InstalledGame is not null || item.CompletedPartsCount > 0)
                && UpdateAwareness.Evaluate(
                    new[] { item.InstalledGame?.InstalledVersion, item.InstalledGame?.SourceBoxTitle }
                        .Concat(item.DownloadedBoxTitles ?? []).OfType<string>(), after).Available)
                notifications.ShowGameUpdateAvailable(item.PersianTitle ?? item.ContentTitle, id, after);
        }

        return changed;
    }

    private async Task<string?> CachedLatestAsync(int contentId, CancellationToken cancellationToken)
    {
        var detail = await detailCache.GetAsync(contentId, cancellationToken).ConfigureAwait(false);
        return detail is null ? null : UpdateAwareness.LatestBoxTitle(detail.DownloadBoxes);
    }
}
