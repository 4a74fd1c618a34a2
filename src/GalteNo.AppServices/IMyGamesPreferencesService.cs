/*
 * Reads and writes My Games preferences, passing the whole preferences object in each call.
 */
using GalteNo.Domain.Library;

namespace GalteNo.AppServices;

public interface IMyGamesPreferencesService
{
    Task<MyGamesPreferences> GetAsync(CancellationToken cancellationToken = default);
    Task SaveAsync(MyGamesPreferences preferences, CancellationToken cancellationToken = default);
}
