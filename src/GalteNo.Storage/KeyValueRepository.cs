/*
 * Stores string values by key, each call using its own context from the factory; reads run
 * untracked, and writes either insert a row or overwrite the row found for the key.
 */
using Microsoft.EntityFrameworkCore;
using GalteNo.Storage.Entities;

namespace GalteNo.Storage;

internal sealed class KeyValueRepository : IKeyValueRepository
{
    private readonly IDbContextFactory<LorvedexDbContext> _dbContextFactory;

    public KeyValueRepository(IDbContextFactory<LorvedexDbContext> dbContextFactory)
    {
        _dbContextFactory = dbContextFactory;
    }

    public async Task<string?> GetAsync(string key, CancellationToken cancellationToken = default)
    {
        await using var db = await _dbContextFactory.CreateDbContextAsync(cancellationToken).ConfigureAwait(false);
        // AsNoTracking is used because the entity is only read; a missing key returns null.
        var entity = await db.KeyValues
            .AsNoTracking()
            .FirstOrDefaultAsync(e => e.Key == key, cancellationToken)
            .ConfigureAwait(false);
        return entity?.Value;
    }

    public async Task SetAsync(string key, string value, CancellationToken cancellationToken = default)
    {
        await using var db = await _dbContextFactory.CreateDbContextAsync(cancellationToken).ConfigureAwait(false);
        var existing = await db.KeyValues.FirstOrDefaultAsync(e => e.Key == key, cancellationToken).ConfigureAwait(false);
        // The first write of a key adds a row; later writes replace only its Value.
        if (existing is null)
            db.KeyValues.Add(new KeyValueEntity { Key = key, Value = value });
        else
            existing.Value = value;
        await db.SaveChangesAsync(cancellationToken).ConfigureAwait(false);
    }
}
