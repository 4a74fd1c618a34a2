using GalteNo.Common.Results;

namespace GalteNo.AppServices;

/// <summary>
/// The signed-in account's library on the site, cached locally so the launcher can mark
/// saved games, and written through the site when the user adds or removes a game.
/// </summary>
public interface ISiteLibraryService
{
    /// <summary>
    /// Last known account-library entries. Empty until the first successful refresh
    /// and after a sign-out.
    /// </summary>
    IReadOnlyList<SiteLibraryEntry> Entries { get; }

    /// <summary>
    /// Looks only at the cached Entries; no site request.
    /// </summary>
    bool Contains(int contentId);

    /// <summary>
    /// Raised when Entries change, after a refresh, add, remove or sign-out.
    /// </summary>
    event EventHandler? Changed;

    /// <summary>
    /// Refresh in the background (at startup, after login).
    /// </summary>
    Task StartAsync(CancellationToken cancellationToken = default);

    /// <summary>Reloads the account library; a failure never clears the cached library.</summary>
    Task<Result> RefreshAsync(CancellationToken cancellationToken = default);

    /// <summary>Makes sure the given games are in the account library.</summary>
    Task EnsureInLibraryAsync(IEnumerable<int> contentIds, CancellationToken cancellationToken = default);

    /// <summary>
    /// Mirrors a favorite toggle made elsewhere into the cached account library.
    /// </summary>
    Task MirrorFavoriteAsync(int contentId, bool favorite, CancellationToken cancellationToken = default);

    /// <summary>
    /// Adds the game on the site; the cache updates only when the site accepts it.
    /// </summary>
    Task<Result> AddAsync(int contentId, CancellationToken cancellationToken = default);

    /// <summary>
    /// Removes the game on the site; the cache updates only when the site accepts it.
    /// </summary>
    Task<Result> RemoveAsync(int contentId, CancellationToken cancellationToken = default);
}
