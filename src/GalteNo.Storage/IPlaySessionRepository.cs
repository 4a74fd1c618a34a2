/*
 * Async contract for play sessions addressed by Guid. It covers add, update and delete, and reads
 * of the sessions the store holds as open, of those for one content id, or of all sessions.
 */
using Microsoft.EntityFrameworkCore;
using GalteNo.Domain.Playtime;

namespace GalteNo.Storage;

public interface IPlaySessionRepository
{
    Task AddAsync(PlaySession session, CancellationToken cancellationToken = default);
    Task UpdateAsync(PlaySession session, CancellationToken cancellationToken = default);
    Task DeleteAsync(Guid id, CancellationToken cancellationToken = default);
    Task<IReadOnlyList<PlaySession>> GetOpenAsync(CancellationToken cancellationToken = default);
    Task<IReadOnlyList<PlaySession>> GetByContentAsync(int contentId, CancellationToken cancellationToken = default);
    Task<IReadOnlyList<PlaySession>> GetAllAsync(CancellationToken cancellationToken = default);
}
