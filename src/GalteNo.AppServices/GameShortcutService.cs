/*
 * Looks the game up among installed records and hands that record to the shortcut service, which
 * does the creating; a content id with no installed record fails with Shortcut.NotInstalled before
 * any shortcut work.
 */
using GalteNo.Common.Results;
using GalteNo.Installation;
using GalteNo.Storage;

namespace GalteNo.AppServices;

internal sealed class GameShortcutService(IInstalledGameRepository installed, IDesktopShortcutService shortcuts) : IGameShortcutService
{
    public async Task<Result> CreateOrUpdateAsync(int contentId, bool desktop, bool startMenu, CancellationToken cancellationToken = default)
    {
        var game = await installed.GetByContentIdAsync(contentId, cancellationToken).ConfigureAwait(false);
        return game is null
            ? Result.Failure(new Error("Shortcut.NotInstalled", "این بازی نصب نشده است؛ میان‌بر فقط برای بازی نصب‌شده ساخته می‌شود."))
            : await shortcuts.CreateOrUpdateAsync(game, desktop, startMenu, cancellationToken).ConfigureAwait(false);
    }
}
