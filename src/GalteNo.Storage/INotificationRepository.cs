/*
 * Async contract for app notifications addressed by Guid. It covers add, list, update, marking one
 * or all as read, single deletion, clearing and pruning.
 */
using Microsoft.EntityFrameworkCore;
using GalteNo.Domain.Notifications;

namespace GalteNo.Storage;

public interface INotificationRepository
{
    Task AddAsync(AppNotification notification, CancellationToken cancellationToken = default);
    Task<IReadOnlyList<AppNotification>> GetAllAsync(CancellationToken cancellationToken = default);
    Task UpdateAsync(AppNotification notification, CancellationToken cancellationToken = default);
    Task MarkReadAsync(Guid id, CancellationToken cancellationToken = default);
    Task MarkAllReadAsync(CancellationToken cancellationToken = default);
    Task DeleteAsync(Guid id, CancellationToken cancellationToken = default);
    Task ClearAsync(CancellationToken cancellationToken = default);
    /// <summary>
    /// Takes both a UTC age cutoff and a count to keep; the signature alone does not say how the
    /// two limits combine.
    /// </summary>
    Task PruneAsync(DateTime olderThanUtc, int keep, CancellationToken cancellationToken = default);
}
