/*
 * Records which content ids are marked favorite, one row per id, and uses a fresh context from the
 * factory for each call. SetFavoriteAsync adds or removes a row to match the requested state, and
 * the two read methods report membership for one id or for all ids.
 */
using Microsoft.EntityFrameworkCore;

using GalteNo.Storage.Entities;

namespace GalteNo.Storage;

internal sealed class FavoriteRepository : IFavoriteRepository
{
    private readonly IDbContextFactory<LorvedexDbContext> _dbContextFactory;

    public FavoriteRepository(IDbContextFactory<LorvedexDbContext> dbContextFactory)
    {
        _dbContextFactory = dbContextFactory;
    }

    public async Task<IReadOnlySet<int>> GetAllContentIdsAsync(CancellationToken cancellationToken = default)
    {
        await using var db = await _dbContextFactory.CreateDbContextAsync(cancellationToken).ConfigureAwait(false);
        var ids = await db.Favorites.Select(e => e.ContentId).ToListAsync(cancellationToken).ConfigureAwait(false);
        // ToHashSet collapses any repeated ContentId rows into one entry.
        return ids.ToHashSet();
    }

    public async Task<bool> IsFavoriteAsync(int contentId, CancellationToken cancellationToken = default)
    {
        await using var db = await _dbContextFactory.CreateDbContextAsync(cancellationToken).ConfigureAwait(false);
        return await db.Favorites.AnyAsync(e => e.ContentId == contentId, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Asking for the state already stored, such as true when a row exists, matches neither branch
    /// and saves nothing, so repeated calls are harmless.
    /// </summary>
    public async Task SetFavoriteAsync(int contentId, bool isFavorite, CancellationToken cancellationToken = default)
    {
        await using var db = await _dbContextFactory.CreateDbContextAsync(cancellationToken).ConfigureAwait(false);
        var existing = await db.Favorites.FirstOrDefaultAsync(e => e.ContentId == contentId, cancellationToken)
            .ConfigureAwait(false);
        if (isFavorite && existing is null)
        {
            // AddedAtUtc takes the current UTC clock at the moment of insert.
            db.Favorites.Add(new FavoriteEntity { ContentId = contentId, AddedAtUtc = DateTime.UtcNow });
            await db.SaveChangesAsync(cancellationToken).ConfigureAwait(false);
        }
        else if (!isFavorite && existing is not null)
        {
            db.Favorites.Remove(existing);
            await db.SaveChangesAsync(cancellationToken).ConfigureAwait(false);
        }
    }
}
