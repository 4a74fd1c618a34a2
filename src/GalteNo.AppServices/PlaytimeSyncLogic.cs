using GalteNo.Api;
 
namespace GalteNo.AppServices;
 
/// <summary>
/// Turns the local play-time records into what gets reported, without touching the disk or the
/// network, so the part that decides is testable on its own.
/// </summary>
public static class PlaytimeSyncLogic
{
    /// <summary>
    /// Under a minute is not worth a network call: it would be noise the moment
    /// the player opens a game and closes it again.
    /// </summary>
    public const int MinMinutes = 1;
 
    /// <summary>
    /// How many games go in one request. All of them go in one request rather than in chunks.
    /// </summary>
    public const int MaxGames = 500;
 
    /// <summary>
    /// The most played games this installation knows, reduced to what is worth reporting and not
    /// yet reported — most played first, so a library bigger than <see cref="MaxGames"/> keeps the
    /// games that matter.
    /// </summary>
    public static IReadOnlyList<SitePlaytimeEntry> Build(
        IEnumerable<GamePlaytime> games,
        IReadOnlyDictionary<int, int> alreadySent)
    {
        // Whole minutes, rounded down and capped at int.MaxValue: 3,599 seconds is 59 minutes, and
        // 59 seconds is 0, which falls below MinMinutes. A game is sent again only when its
        // minutes exceed what was last sent for it.
        return games
            .Select(g => new SitePlaytimeEntry(g.ContentId, (int)Math.Min(g.TotalSeconds / 60, int.MaxValue), g.LastStartedAtUtc))
            .Where(e => e.TotalMinutes >= MinMinutes
                        && (!alreadySent.TryGetValue(e.ContentId, out var previous) || e.TotalMinutes > previous))
            .OrderByDescending(e => e.TotalMinutes)
            .Take(MaxGames)
            .ToList();
    }
}
