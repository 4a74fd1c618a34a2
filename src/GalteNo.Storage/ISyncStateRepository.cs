/*
 * Async contract to load and save the one SyncState; the load result is non-nullable.
 */
using Microsoft.EntityFrameworkCore;
using GalteNo.Domain.Sync;

namespace GalteNo.Storage;

public interface ISyncStateRepository
{
    Task<SyncState> GetAsync(CancellationToken cancellationToken = default);
    Task SaveAsync(SyncState state, CancellationToken cancellationToken = default);
}
