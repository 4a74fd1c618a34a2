using System.Globalization;
using GalteNo.Storage;

namespace GalteNo.AppServices;

/// <summary>
/// The latest game box of each catalogue entry, read from the cached details; a refresh fetches the
/// details again (which stores them) when the last check is older than <see cref="FreshFor"/>.
/// </summary>
internal sealed class GameUpdateService(
    IContentDetailService details,
    IContentDetailCacheRepository detailCache,
    IKeyValueRepository keyValues,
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
            if (UpdateAwareness.LatestBoxTitle(fetched.Value.DownloadBoxes) is { } after && after != before)
                changed++;
        }

        return changed;
    }

    private async Task<string?> CachedLatestAsync(int contentId, CancellationToken cancellationToken)
    {
        var detail = await detailCache.GetAsync(contentId, cancellationToken).ConfigureAwait(false);
        return detail is null ? null : UpdateAwareness.LatestBoxTitle(detail.DownloadBoxes);
    }
}
