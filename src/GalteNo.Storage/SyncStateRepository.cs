/*
 * Persists sync progress as one database row under a fixed id, mapping between the domain
 * SyncState and the storage entity. Each call creates and disposes its own context from the
 * factory, so no tracked entities carry over between calls. Reading when no row exists yields the
 * not-started state. Saving inserts the row on first use and otherwise overwrites every stored
 * field.
 */
using Microsoft.EntityFrameworkCore;
using GalteNo.Domain.Sync;
using GalteNo.Storage.Entities;

namespace GalteNo.Storage;

/// <summary>Singleton row (id=1): at most one <see cref="SyncStateEntity"/> exists at any time.</summary>
internal sealed class SyncStateRepository : ISyncStateRepository
{
    /// <summary>
    /// Both reads and writes filter on this key, so changing it would leave any existing row
    /// unreachable.
    /// </summary>
    private const int SingletonRowId = 1;

    private readonly IDbContextFactory<LorvedexDbContext> _dbContextFactory;

    public SyncStateRepository(IDbContextFactory<LorvedexDbContext> dbContextFactory)
        => _dbContextFactory = dbContextFactory;

    public async Task<SyncState> GetAsync(CancellationToken cancellationToken = default)
    {
        // A fresh context per call keeps change tracking scoped to this one read.
        await using var db = await _dbContextFactory.CreateDbContextAsync(cancellationToken).ConfigureAwait(false);

        var entity = await db.SyncState
            .FirstOrDefaultAsync(e => e.Id == SingletonRowId, cancellationToken)
            .ConfigureAwait(false);

        // A missing row means nothing has been saved yet, so the domain default is returned rather
        // than null.
        return entity is null
            ? SyncState.NotStarted
            : new SyncState(
                entity.Phase,
                entity.CurrentPage,
                entity.TotalPages,
                entity.LastFullSyncAtUtc,
                entity.LastIncrementalSyncAtUtc,
                entity.LastContentPublishedAt,
                entity.SyncVersion);
    }

    public async Task SaveAsync(SyncState state, CancellationToken cancellationToken = default)
    {
        await using var db = await _dbContextFactory.CreateDbContextAsync(cancellationToken).ConfigureAwait(false);

        var entity = await db.SyncState
            .FirstOrDefaultAsync(e => e.Id == SingletonRowId, cancellationToken)
            .ConfigureAwait(false);

        // On the first save the row is created here; later saves modify the entity loaded above.
        if (entity is null)
        {
            entity = new SyncStateEntity { Id = SingletonRowId };
            db.SyncState.Add(entity);
        }

        // Every field is copied, so the stored row ends up matching the given state exactly.
        entity.Phase                      = state.Phase;
        entity.CurrentPage                = state.CurrentPage;
        entity.TotalPages                 = state.TotalPages;
        entity.LastFullSyncAtUtc          = state.LastFullSyncAtUtc;
        entity.LastIncrementalSyncAtUtc   = state.LastIncrementalSyncAtUtc;
        entity.LastContentPublishedAt     = state.LastContentPublishedAt;
        entity.SyncVersion                = state.SyncVersion;

        // This single call commits either the insert or the update.
        await db.SaveChangesAsync(cancellationToken).ConfigureAwait(false);
    }
}
