using GalteNo.Domain.Playtime;

namespace GalteNo.AppServices;

/// <summary>
/// Records local play sessions so "my library" can show recent/most-played, and so
/// playtime can later be uploaded to the site.
/// </summary>
public interface IPlaySessionService
{
    /// <summary>
    /// Loads stored sessions; call before starting or querying any.
    /// </summary>
    Task InitializeAsync(CancellationToken cancellationToken = default);

    /// <summary>Starts a session for a just-launched game's process.</summary>
    Task BeginAsync(int contentId, int processId, PlayLaunchSource source, CancellationToken cancellationToken = default);

    /// <summary>
    /// Total and last-played figures for one game.
    /// </summary>
    Task<GamePlaytime> GetGamePlaytimeAsync(int contentId, CancellationToken cancellationToken = default);

    /// <summary>
    /// Games ordered by last play, up to count entries.
    /// </summary>
    Task<IReadOnlyList<GamePlaytime>> GetRecentGamesAsync(int count, CancellationToken cancellationToken = default);

    /// <summary>
    /// Games ordered by total credited time, up to count entries.
    /// </summary>
    Task<IReadOnlyList<GamePlaytime>> GetMostPlayedAsync(int count, CancellationToken cancellationToken = default);

    /// <summary>
    /// Credited playtime summed over every game.
    /// </summary>
    Task<TimeSpan> GetTotalAsync(CancellationToken cancellationToken = default);

    /// <summary>Credited seconds per local day over a date range, for the Dashboard chart.</summary>
    Task<IReadOnlyDictionary<DateOnly, double>> GetDailySecondsAsync(
        DateOnly fromDay, DateOnly toDay, CancellationToken cancellationToken = default);

    /// <summary>Credited seconds overlapping each supplied local window, optionally for one game.</summary>
    Task<IReadOnlyList<double>> GetWindowSecondsAsync(
        IReadOnlyList<(DateTime FromLocal, DateTime ToLocal)> windows, int? contentId = null,
        CancellationToken cancellationToken = default);

    /// <summary>Games played in the local window; for the Dashboard's "this week" table.</summary>
    Task<IReadOnlyList<GamePlaytime>> GetGamesInWindowAsync(
        DateTime fromLocal, DateTime toLocal, CancellationToken cancellationToken = default);

    /// <summary>Summary of play over a day range for the Dashboard hero stats.</summary>
    Task<PlayRangeSummary> GetRangeSummaryAsync(
        DateOnly fromDay, DateOnly toDay, int? contentId = null, CancellationToken cancellationToken = default);

    /// <summary>Content ids with an open session right now; for the per-card now-playing dot.</summary>
    IReadOnlySet<int> GetRunningContentIds();

    /// <summary>
    /// Every recorded session for one game, the source of the other figures.
    /// </summary>
    Task<IReadOnlyList<PlaySession>> GetSessionsAsync(int contentId, CancellationToken cancellationToken = default);
}
