/*
 * Launcher preferences: Current is read synchronously, GetAsync loads them, SaveAsync stores them,
 * and Changed lets listeners react without polling.
 */
using GalteNo.Domain.Appearance;

namespace GalteNo.AppServices;

public interface ILauncherPreferencesService
{
    event EventHandler Changed;

    LauncherPreferences Current { get; }

    Task<LauncherPreferences> GetAsync(CancellationToken cancellationToken = default);
    Task SaveAsync(LauncherPreferences preferences, CancellationToken cancellationToken = default);
}
