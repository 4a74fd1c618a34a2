using GalteNo.Domain.Appearance;

namespace GalteNo.AppServices;

/// <summary>
/// The stored light, dark or follow-the-system mode.
/// </summary>
public interface IAppearanceService
{
    event EventHandler? Changed;

    AppThemeMode Mode { get; }

    Task<AppThemeMode> GetModeAsync(CancellationToken cancellationToken = default);

    Task SetModeAsync(AppThemeMode mode, CancellationToken cancellationToken = default);
}
