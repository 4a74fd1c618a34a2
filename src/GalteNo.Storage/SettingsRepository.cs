/*
 * Stores the application settings as a single database row with Id 1. It reads and upserts that
 * row through short-lived contexts. GetAsync falls back to AppSettings.Default when no row exists,
 * and SaveAsync creates the row on the first save, then copies every setting onto it.
 */
using Microsoft.EntityFrameworkCore;
using GalteNo.Domain.Settings;
using GalteNo.Storage.Entities;

namespace GalteNo.Storage;

internal sealed class SettingsRepository : ISettingsRepository
{
    /// <summary>
    /// This is the Id of the only settings row; both methods look it up and create it by this
    /// value.
    /// </summary>
    private const int SingletonRowId = 1;

    private readonly IDbContextFactory<LorvedexDbContext> _dbContextFactory;

    public SettingsRepository(IDbContextFactory<LorvedexDbContext> dbContextFactory)
    {
        _dbContextFactory = dbContextFactory;
    }

    public async Task<AppSettings> GetAsync(CancellationToken cancellationToken = default)
    {
        // Each call gets a fresh context that is disposed on return, so no tracked entities
        // survive between calls.
        await using var db = await _dbContextFactory.CreateDbContextAsync(cancellationToken).ConfigureAwait(false);
        var entity = await db.Settings.FirstOrDefaultAsync(e => e.Id == SingletonRowId, cancellationToken)
            .ConfigureAwait(false);
        // Before the first save there is no row, so defaults are returned without writing
        // anything.
        if (entity is null)
        {
            return AppSettings.Default;
        }

        return new AppSettings(
            entity.DownloadFolder,
            entity.ConcurrentDownloads,
            entity.SpeedLimitKbps,
            entity.InstallFolder,
            entity.DeleteArchivesAfterExtraction,
            entity.TranslationFeatureEnabled,
            entity.AutoInstallEnabled);
    }

    public async Task SaveAsync(AppSettings settings, CancellationToken cancellationToken = default)
    {
        await using var db = await _dbContextFactory.CreateDbContextAsync(cancellationToken).ConfigureAwait(false);
        var entity = await db.Settings.FirstOrDefaultAsync(e => e.Id == SingletonRowId, cancellationToken)
            .ConfigureAwait(false);
        // This is an upsert: a missing row is added with Id 1, and the same assignments below fill
        // it, so one SaveChangesAsync covers both insert and update.
        if (entity is null)
        {
            entity = new SettingsEntity { Id = SingletonRowId };
            db.Settings.Add(entity);
        }

        entity.DownloadFolder = settings.DownloadFolder;
        entity.ConcurrentDownloads = settings.ConcurrentDownloads;
        entity.SpeedLimitKbps = settings.SpeedLimitKbps;
        entity.InstallFolder = settings.InstallFolder;
        entity.DeleteArchivesAfterExtraction = settings.DeleteArchivesAfterExtraction;
        entity.TranslationFeatureEnabled = settings.TranslationFeatureEnabled;
        entity.AutoInstallEnabled = settings.AutoInstallEnabled;

        await db.SaveChangesAsync(cancellationToken).ConfigureAwait(false);
    }
}
