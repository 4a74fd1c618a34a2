/*
 * Async contract to load and save the app's one AppSettings object; the load result is never null
 * by type.
 */
using Microsoft.EntityFrameworkCore;
using GalteNo.Domain.Settings;

namespace GalteNo.Storage;

public interface ISettingsRepository
{
    Task<AppSettings> GetAsync(CancellationToken cancellationToken = default);
    Task SaveAsync(AppSettings settings, CancellationToken cancellationToken = default);
}
