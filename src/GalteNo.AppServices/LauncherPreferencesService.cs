/*
 * Loads and stores launcher preferences through the config repository, normalizing the start page
 * on both paths so an unknown stored page becomes "Home". GetAsync replaces Current with the
 * loaded value, and SaveAsync writes first, then updates Current and raises Changed only when the
 * normalized value differs.
 */
using GalteNo.Domain.Appearance;
using GalteNo.Storage;

namespace GalteNo.AppServices;

/// <summary>Reads and writes the launcher preferences, keeping the start page
/// normalized.</summary>
internal sealed class LauncherPreferencesService : ILauncherPreferencesService
{
    private readonly IAppConfigRepository _config;

    /// <summary>
    /// Until GetAsync or SaveAsync runs, Current holds the defaults, so a first save equal to the
    /// defaults raises no Changed.
    /// </summary>
    public LauncherPreferences Current { get; private set; } = LauncherPreferences.Default;

    /// <summary>Raised after a Save lands a different value than Current held.</summary>
    public event EventHandler? Changed;

    public LauncherPreferencesService(IAppConfigRepository config)
    {
        _config = config;
    }

    public async Task<LauncherPreferences> GetAsync(CancellationToken cancellationToken = default)
    {
        var preferences = await _config.GetLauncherPreferencesAsync(cancellationToken).ConfigureAwait(false);
        Current = preferences with { StartPage = LauncherPreferencesLogic.NormalizeStartPage(preferences.StartPage) };
        return Current;
    }

    public async Task SaveAsync(LauncherPreferences preferences, CancellationToken cancellationToken = default)
    {
        var normalized = preferences with { StartPage = LauncherPreferencesLogic.NormalizeStartPage(preferences.StartPage) };
        await _config.SetLauncherPreferencesAsync(normalized, cancellationToken).ConfigureAwait(false);
        // Record equality compares every property, and the write above has already happened even
        // when nothing changed.
        if (Current == normalized)
        {
            return;
        }

        Current = normalized;
        Changed?.Invoke(this, EventArgs.Empty);
    }
}
