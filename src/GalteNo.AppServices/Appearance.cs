using GalteNo.Domain.Appearance;
using GalteNo.Storage;

namespace GalteNo.AppServices;

/// <summary>
/// The appearance-switch decision, kept pure so the rules are tested without a window or a settings store behind it.
///
/// <list type="bullet">
///   <item><description>The system appearance is observed only while the mode is <see cref="AppThemeMode.System"/>; an
///   explicit light or dark mode ignores it.</description></item>
///   <item><description>No result other than light or dark exists.</description></item>
/// </list>
/// </summary>
public static class ThemeLogic
{
    /// <summary>The theme the user is seeing right now. <c>systemIsLight</c> is only consulted for <see cref="AppThemeMode.System"/>.</summary>
    public static EffectiveTheme Resolve(AppThemeMode mode, bool systemIsLight) => mode switch
    {
        AppThemeMode.Light => EffectiveTheme.Light,
        AppThemeMode.Dark => EffectiveTheme.Dark,
        _ => systemIsLight ? EffectiveTheme.Light : EffectiveTheme.Dark,
    };

    /// <summary>A stored value that no longer names a mode falls back to following the system.</summary>
    public static AppThemeMode Parse(string? stored)
    {
        // Ordinal, case-sensitive match against enum names only, so numeric strings like "1" or a
        // differently cased name fall back to System.
        if (stored is null || !Enum.GetNames<AppThemeMode>().Contains(stored, StringComparer.Ordinal))
        {
            return AppThemeMode.System;
        }

        return Enum.Parse<AppThemeMode>(stored);
    }
}

/// <summary>
/// The appearance service. It persists the mode and raises <see cref="Changed"/> when the mode changes.
/// </summary>
internal sealed class AppearanceService : IAppearanceService
{
    private readonly IAppConfigRepository _config;

    public AppearanceService(IAppConfigRepository config)
    {
        _config = config;
    }

    public event EventHandler? Changed;

    public AppThemeMode Mode { get; private set; } = AppThemeMode.System;

    public async Task<AppThemeMode> GetModeAsync(CancellationToken cancellationToken = default)
    {
        var stored = await _config.GetThemeModeAsync(cancellationToken).ConfigureAwait(false);
        // Refreshes the cached Mode from storage without raising Changed.
        Mode = ThemeLogic.Parse(stored);
        return Mode;
    }

    public async Task SetModeAsync(AppThemeMode mode, CancellationToken cancellationToken = default)
    {
        // Always persists, even when the mode is unchanged, but raises Changed only on a real
        // change.
        await _config.SetThemeModeAsync(mode.ToString(), cancellationToken).ConfigureAwait(false);
        if (Mode == mode)
        {
            return;
        }

        Mode = mode;
        Changed?.Invoke(this, EventArgs.Empty);
    }
}
