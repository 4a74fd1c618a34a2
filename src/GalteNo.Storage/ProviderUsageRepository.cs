/*
 * Keeps running monthly totals of requests, tokens and characters for each provider, with one row
 * per provider id and month string. AddAsync folds new amounts into that row, creating the row
 * first when needed, and ForMonthAsync reads all rows for a single month. Each call uses its own
 * context from the factory.
 */
namespace GalteNo.Storage;

using Microsoft.EntityFrameworkCore;
using GalteNo.Storage.Entities;

internal sealed class ProviderUsageRepository : IProviderUsageRepository
{
    private readonly IDbContextFactory<LorvedexDbContext> _dbContextFactory;

    public ProviderUsageRepository(IDbContextFactory<LorvedexDbContext> dbContextFactory)
    {
        _dbContextFactory = dbContextFactory;
    }

    /// <summary>
    /// The arguments are added to any totals already stored, so two calls for the same provider and
    /// month of 1 request each leave Requests at 2.
    /// </summary>
    public async Task AddAsync(string providerId, string month, int requests, long tokens, long characters, CancellationToken cancellationToken = default)
    {
        await using var db = await _dbContextFactory.CreateDbContextAsync(cancellationToken).ConfigureAwait(false);
        var entity = await db.ProviderUsages
            .FirstOrDefaultAsync(e => e.ProviderId == providerId && e.Month == month, cancellationToken)
            .ConfigureAwait(false);

        if (entity is null)
        {
            // A new row starts with the default counts, so the additions below become its first
            // totals.
            entity = new ProviderUsageEntity { ProviderId = providerId, Month = month };
            db.ProviderUsages.Add(entity);
        }

        entity.Requests += requests;
        entity.Tokens += tokens;
        entity.Characters += characters;

        await db.SaveChangesAsync(cancellationToken).ConfigureAwait(false);
    }

    public async Task<IReadOnlyList<ProviderUsage>> ForMonthAsync(string month, CancellationToken cancellationToken = default)
    {
        await using var db = await _dbContextFactory.CreateDbContextAsync(cancellationToken).ConfigureAwait(false);
        // The projection into ProviderUsage is part of the query, so rows come back directly as
        // records without tracked entities.
        return await db.ProviderUsages
            .AsNoTracking()
            .Where(e => e.Month == month)
            .Select(e => new ProviderUsage(e.ProviderId, e.Month, e.Requests, e.Tokens, e.Characters))
            .ToListAsync(cancellationToken)
            .ConfigureAwait(false);
    }
}
