using GalteNo.Common.Results;

namespace GalteNo.AppServices;

/// <summary>
/// Resolves the website's <c>WebGameState</c> for one game and, when the user chooses
/// "Download", hands off to the site's own <c>InstallButton</c> (which owns the part/dir
/// picker, usually a separate download and the darkroom handoff).
/// </summary>
public interface IGameWebStateService
{
    /// <summary>
    /// Live web state for <paramref name="contentId"/>. <c>Status == "Backend"</c> means
    /// the game detail request failed; the rest then defaults to def-dt/one/no-button.
    /// </summary>
    Task<GameWebState> GetAsync(int contentId, CancellationToken cancellationToken = default);

    /// <summary>
    /// Kicks off the site install flow from the native Download action: opens the site
    /// in the background and fires the SAME <c>Php.do_</c> / <c>InstallButton</c> call
    /// its Download button does. Result carries the <c>Info:</c> banner the WebView
    /// would show (darkroom notice, incompatible-window fallback, …) or an error.
    /// </summary>
    Task<Result> StartInstallAsync(int contentId, CancellationToken cancellationToken = default);
}
