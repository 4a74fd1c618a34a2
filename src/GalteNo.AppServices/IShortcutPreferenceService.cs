/*
 * Keeps one shortcut choice per game, keyed by content id; GetAsync reads it and SetAsync writes
 * it.
 */
namespace GalteNo.AppServices;

public interface IShortcutPreferenceService
{
    Task<ShortcutChoice> GetAsync(int contentId, CancellationToken cancellationToken = default);
    Task SetAsync(int contentId, ShortcutChoice choice, CancellationToken cancellationToken = default);
}
