/*
 * Persists installed games through Entity Framework Core, converting between the domain
 * InstalledGame record and the stored InstalledGameEntity. Every public method opens its own
 * short-lived context from the factory and disposes it before returning, so no tracked state
 * carries over between calls and the repository holds only the factory. Lookups, updates and
 * deletes all find a row by ContentId with FirstOrDefaultAsync, and ToEntity and ToInfo copy the
 * same eleven fields in each direction.
 */
using Microsoft.EntityFrameworkCore;
using GalteNo.Domain.Installation;
using GalteNo.Storage.Entities;

namespace GalteNo.Storage;

internal sealed class InstalledGameRepository : IInstalledGameRepository
{
    private readonly IDbContextFactory<LorvedexDbContext> _dbContextFactory;

    public InstalledGameRepository(IDbContextFactory<LorvedexDbContext> dbContextFactory)
    {
        _dbContextFactory = dbContextFactory;
    }

    public async Task<InstalledGame?> GetByContentIdAsync(int contentId, CancellationToken cancellationToken = default)
    {
        // ConfigureAwait(false) on each await lets the continuation run without returning to the
        // caller's synchronization context.
        await using var db = await _dbContextFactory.CreateDbContextAsync(cancellationToken).ConfigureAwait(false);
        var entity = await db.InstalledGames.FirstOrDefaultAsync(e => e.ContentId == contentId, cancellationToken).ConfigureAwait(false);
        // A missing row yields null rather than throwing.
        return entity is null ? null : ToInfo(entity);
    }

    public async Task<IReadOnlyList<InstalledGame>> GetAllAsync(CancellationToken cancellationToken = default)
    {
        await using var db = await _dbContextFactory.CreateDbContextAsync(cancellationToken).ConfigureAwait(false);
        // Sorting happens in the database query, so the most recent install comes first; an empty
        // table gives an empty list.
        var entities = await db.InstalledGames
            .OrderByDescending(e => e.InstalledAtUtc)
            .ToListAsync(cancellationToken)
            .ConfigureAwait(false);
        return entities.Select(ToInfo).ToList();
    }

    public async Task UpsertAsync(InstalledGame game, CancellationToken cancellationToken = default)
    {
        await using var db = await _dbContextFactory.CreateDbContextAsync(cancellationToken).ConfigureAwait(false);
        // The row is loaded with tracking so that the property assignments below are detected and
        // written by SaveChangesAsync.
        var existing = await db.InstalledGames.FirstOrDefaultAsync(e => e.ContentId == game.ContentId, cancellationToken).ConfigureAwait(false);
        if (existing is null)
        {
            // No row with this ContentId exists yet, so a full copy of the record is inserted.
            db.InstalledGames.Add(ToEntity(game));
        }
        else
        {
            // Every field except ContentId, the lookup key, is overwritten, so a null
            // LastPlayedAtUtc or ExternalCoverPath in the incoming record replaces the stored
            // value.
            existing.ContentTitle = game.ContentTitle;
            existing.InstallPath = game.InstallPath;
            existing.ExecutablePath = game.ExecutablePath;
            existing.WorkingDirectory = game.WorkingDirectory;
            existing.InstalledVersion = game.InstalledVersion;
            existing.SourceBoxTitle = game.SourceBoxTitle;
            existing.InstalledAtUtc = game.InstalledAtUtc;
            existing.LastPlayedAtUtc = game.LastPlayedAtUtc;
            existing.IsExternal = game.IsExternal;
            existing.ExternalCoverPath = game.ExternalCoverPath;
        }

        await db.SaveChangesAsync(cancellationToken).ConfigureAwait(false);
    }

    public async Task DeleteAsync(int contentId, CancellationToken cancellationToken = default)
    {
        await using var db = await _dbContextFactory.CreateDbContextAsync(cancellationToken).ConfigureAwait(false);
        var entity = await db.InstalledGames.FirstOrDefaultAsync(e => e.ContentId == contentId, cancellationToken).ConfigureAwait(false);
        // Deleting an absent ContentId is a silent no-op and skips the save.
        if (entity is not null)
        {
            db.InstalledGames.Remove(entity);
            await db.SaveChangesAsync(cancellationToken).ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Changes only LastPlayedAtUtc and leaves the rest of the row as stored; an unknown id is
    /// ignored.
    /// </summary>
    public async Task UpdateLastPlayedAsync(int contentId, DateTime playedAtUtc, CancellationToken cancellationToken = default)
    {
        await using var db = await _dbContextFactory.CreateDbContextAsync(cancellationToken).ConfigureAwait(false);
        var entity = await db.InstalledGames.FirstOrDefaultAsync(e => e.ContentId == contentId, cancellationToken).ConfigureAwait(false);
        if (entity is not null)
        {
            entity.LastPlayedAtUtc = playedAtUtc;
            await db.SaveChangesAsync(cancellationToken).ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Builds a new entity for insertion only; updates to existing rows copy fields by hand in
    /// UpsertAsync instead.
    /// </summary>
    private static InstalledGameEntity ToEntity(InstalledGame info) => new()
    {
        ContentId = info.ContentId,
        ContentTitle = info.ContentTitle,
        InstallPath = info.InstallPath,
        ExecutablePath = info.ExecutablePath,
        WorkingDirectory = info.WorkingDirectory,
        InstalledVersion = info.InstalledVersion,
        SourceBoxTitle = info.SourceBoxTitle,
        InstalledAtUtc = info.InstalledAtUtc,
        LastPlayedAtUtc = info.LastPlayedAtUtc,
        IsExternal = info.IsExternal,
        ExternalCoverPath = info.ExternalCoverPath
    };

    private static InstalledGame ToInfo(InstalledGameEntity entity) => new(
        ContentId: entity.ContentId,
        ContentTitle: entity.ContentTitle,
        InstallPath: entity.InstallPath,
        ExecutablePath: entity.ExecutablePath,
        WorkingDirectory: entity.WorkingDirectory,
        InstalledVersion: entity.InstalledVersion,
        SourceBoxTitle: entity.SourceBoxTitle,
        InstalledAtUtc: entity.InstalledAtUtc,
        LastPlayedAtUtc: entity.LastPlayedAtUtc,
        IsExternal: entity.IsExternal,
        ExternalCoverPath: entity.ExternalCoverPath);
}
