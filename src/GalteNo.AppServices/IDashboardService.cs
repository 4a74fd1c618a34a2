/*
 * Every member is an asynchronous query that takes a cancellation token. Each list of dashboard
 * games but one is capped by a count or max argument; the remaining one is bounded by a time
 * window instead.
 */
namespace GalteNo.AppServices;

/// <summary>
/// The dashboard's lists and figures, from the local library and play history.
/// </summary>
public interface IDashboardService
{
    Task<IReadOnlyList<string>> GetGenresAsync(int contentId, CancellationToken cancellationToken = default);

    Task<IReadOnlyList<DashboardGame>> GetRecentlyPlayedAsync(int count, CancellationToken cancellationToken = default);

    Task<IReadOnlyList<DashboardGame>> GetMostPlayedAsync(int count, CancellationToken cancellationToken = default);

    /// <summary>
    /// Both bounds are local times, as their names say, so a caller holding UTC values converts
    /// them first.
    /// </summary>
    Task<IReadOnlyList<DashboardGame>> GetPlayedInWindowAsync(DateTime fromLocal, DateTime toLocal, CancellationToken cancellationToken = default);

    Task<DashboardStats> GetStatsAsync(CancellationToken cancellationToken = default);

    Task<AttentionList> GetAttentionAsync(CancellationToken cancellationToken = default);

    Task<IReadOnlyList<DashboardGame>> GetFavoritesAsync(int max, CancellationToken cancellationToken = default);

    Task<IReadOnlyList<DashboardGame>> GetRecentlyAddedAsync(int max, CancellationToken cancellationToken = default);

    Task<IReadOnlyList<DashboardGame>> GetPlayNextAsync(int max, CancellationToken cancellationToken = default);

    Task<IReadOnlyList<DashboardGame>> GetRecommendationsAsync(int max, CancellationToken cancellationToken = default);
}
