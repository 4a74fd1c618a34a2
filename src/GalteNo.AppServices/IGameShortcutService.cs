using GalteNo.Common.Results;

namespace GalteNo.AppServices;

/// <summary>Desktop and Start-menu shortcuts of an installed game, by its content id.</summary>
public interface IGameShortcutService
{
    /// <summary>Fails with "Shortcut.NotInstalled" when the game has no install record.</summary>
    Task<Result> CreateOrUpdateAsync(int contentId, bool desktop, bool startMenu, CancellationToken cancellationToken = default);
}
