/*
 * Reads and saves the My Games preferences by passing each call straight to the app config
 * repository, with no logic or state of its own.
 */
using GalteNo.Domain.Library;
using GalteNo.Storage;

namespace GalteNo.AppServices;

internal sealed class MyGamesPreferencesService(IAppConfigRepository config) : IMyGamesPreferencesService
{
    public Task<MyGamesPreferences> GetAsync(CancellationToken cancellationToken = default) =>
        config.GetMyGamesPreferencesAsync(cancellationToken);

    public Task SaveAsync(MyGamesPreferences preferences, CancellationToken cancellationToken = default) =>
        config.SetMyGamesPreferencesAsync(preferences, cancellationToken);
}
