/*
 * Loads and saves app settings. Only SaveAsync returns a Result, so only a save can report a
 * failure.
 */
using GalteNo.Common.Results;
using GalteNo.Domain.Settings;

namespace GalteNo.AppServices;

public interface ISettingsService
{
    Task<AppSettings> GetAsync(CancellationToken cancellationToken = default);
    Task<Result> SaveAsync(AppSettings settings, CancellationToken cancellationToken = default);
}
