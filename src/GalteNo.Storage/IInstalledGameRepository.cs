/*
 * Declares the async storage contract for installed games, keyed by an integer content id: lookup,
 * listing, insert-or-update, removal and a UTC last-played update.
 */
using Microsoft.EntityFrameworkCore;
using GalteNo.Domain.Installation;

namespace GalteNo.Storage;

public interface IInstalledGameRepository
{
    /// <summary>
    /// The nullable result means callers must handle a content id with no stored game.
    /// </summary>
    Task<InstalledGame?> GetByContentIdAsync(int contentId, CancellationToken cancellationToken = default);
    Task<IReadOnlyList<InstalledGame>> GetAllAsync(CancellationToken cancellationToken = default);
    Task UpsertAsync(InstalledGame game, CancellationToken cancellationToken = default);
    Task DeleteAsync(int contentId, CancellationToken cancellationToken = default);
    Task UpdateLastPlayedAsync(int contentId, DateTime playedAtUtc, CancellationToken cancellationToken = default);
}
