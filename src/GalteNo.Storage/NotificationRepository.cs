/*
 * Persists application notifications, mapping the domain AppNotification to a NotificationEntity
 * whose enum fields are stored as text and parsed back on read. Each method creates and disposes
 * its own context and finds single rows by their Guid Id. MarkReadAsync, DeleteAsync and
 * PruneAsync skip saving when they find nothing to change. PruneAsync combines an age cutoff with
 * a count limit, and reads return the newest notifications first.
 */
using Microsoft.EntityFrameworkCore;
using GalteNo.Domain.Notifications;
using GalteNo.Storage.Entities;

namespace GalteNo.Storage;

internal sealed class NotificationRepository : INotificationRepository
{
    private readonly IDbContextFactory<LorvedexDbContext> _dbContextFactory;

    public NotificationRepository(IDbContextFactory<LorvedexDbContext> dbContextFactory)
    {
        _dbContextFactory = dbContextFactory;
    }

    public async Task AddAsync(AppNotification notification, CancellationToken cancellationToken = default)
    {
        await using var db = await _dbContextFactory.CreateDbContextAsync(cancellationToken).ConfigureAwait(false);
        db.Notifications.Add(ToEntity(notification));
        await db.SaveChangesAsync(cancellationToken).ConfigureAwait(false);
    }

    public async Task<IReadOnlyList<AppNotification>> GetAllAsync(CancellationToken cancellationToken = default)
    {
        await using var db = await _dbContextFactory.CreateDbContextAsync(cancellationToken).ConfigureAwait(false);
        var entities = await db.Notifications.AsNoTracking()
            .ToListAsync(cancellationToken).ConfigureAwait(false);
        // All rows are loaded and then sorted in memory by CreatedAtUtc, newest first.
        return entities.OrderByDescending(r => r.CreatedAtUtc).Select(ToDomain).ToList();
    }

    /// <summary>
    /// Acts as an upsert: an Id with no stored row is inserted as a new row.
    /// </summary>
    public async Task UpdateAsync(AppNotification notification, CancellationToken cancellationToken = default)
    {
        await using var db = await _dbContextFactory.CreateDbContextAsync(cancellationToken).ConfigureAwait(false);
        var existing = await db.Notifications.FirstOrDefaultAsync(n => n.Id == notification.Id, cancellationToken)
            .ConfigureAwait(false);
        if (existing is null)
        {
            db.Notifications.Add(ToEntity(notification));
        }
        else
        {
            // The notification is mapped first so the stored text of Action matches what ToEntity
            // writes; only these seven fields are replaced, while Category, Severity,
            // ContentTitle, ContentId, Target and ExternalId keep their stored values.
            var fresh = ToEntity(notification);
            existing.CreatedAtUtc = fresh.CreatedAtUtc;
            existing.Title = fresh.Title;
            existing.Message = fresh.Message;
            existing.Details = fresh.Details;
            existing.IsRead = fresh.IsRead;
            existing.Action = fresh.Action;
            existing.ActionArg = fresh.ActionArg;
        }
        await db.SaveChangesAsync(cancellationToken).ConfigureAwait(false);
    }

    public async Task MarkReadAsync(Guid id, CancellationToken cancellationToken = default)
    {
        await using var db = await _dbContextFactory.CreateDbContextAsync(cancellationToken).ConfigureAwait(false);
        var existing = await db.Notifications.FirstOrDefaultAsync(n => n.Id == id, cancellationToken).ConfigureAwait(false);
        // An already-read or missing notification needs no write, so the save is skipped.
        if (existing is not null && !existing.IsRead)
        {
            existing.IsRead = true;
            await db.SaveChangesAsync(cancellationToken).ConfigureAwait(false);
        }
    }

    public async Task MarkAllReadAsync(CancellationToken cancellationToken = default)
    {
        await using var db = await _dbContextFactory.CreateDbContextAsync(cancellationToken).ConfigureAwait(false);
        // Only unread rows are loaded and flipped; when there are none, the save has nothing to
        // write.
        var unread = await db.Notifications.Where(n => !n.IsRead).ToListAsync(cancellationToken).ConfigureAwait(false);
        foreach (var r in unread) r.IsRead = true;
        await db.SaveChangesAsync(cancellationToken).ConfigureAwait(false);
    }

    public async Task DeleteAsync(Guid id, CancellationToken cancellationToken = default)
    {
        await using var db = await _dbContextFactory.CreateDbContextAsync(cancellationToken).ConfigureAwait(false);
        var existing = await db.Notifications.FirstOrDefaultAsync(n => n.Id == id, cancellationToken).ConfigureAwait(false);
        if (existing is not null)
        {
            db.Notifications.Remove(existing);
            await db.SaveChangesAsync(cancellationToken).ConfigureAwait(false);
        }
    }

    public async Task ClearAsync(CancellationToken cancellationToken = default)
    {
        await using var db = await _dbContextFactory.CreateDbContextAsync(cancellationToken).ConfigureAwait(false);
        var all = await db.Notifications.ToListAsync(cancellationToken).ConfigureAwait(false);
        db.Notifications.RemoveRange(all);
        await db.SaveChangesAsync(cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Removes every notification created before olderThanUtc, then, among the survivors ordered
    /// newest first, everything past the first keep. Example: five rows, one older than the cutoff,
    /// keep 2; that one goes, the other four sort newest first, Skip(2) selects the two oldest, so
    /// three are removed and two remain. A negative keep is clamped to 0, which removes all
    /// remaining rows.
    /// </summary>
    public async Task PruneAsync(DateTime olderThanUtc, int keep, CancellationToken cancellationToken = default)
    {
        await using var db = await _dbContextFactory.CreateDbContextAsync(cancellationToken).ConfigureAwait(false);
        var all = await db.Notifications.ToListAsync(cancellationToken).ConfigureAwait(false);
        var toRemove = all.Where(r => r.CreatedAtUtc < olderThanUtc).ToList();
        // Except leaves out the rows already chosen, so no row is added to the removal list twice.
        toRemove.AddRange(all.Except(toRemove).OrderByDescending(r => r.CreatedAtUtc).Skip(Math.Max(0, keep)));
        if (toRemove.Count > 0)
        {
            db.Notifications.RemoveRange(toRemove);
            await db.SaveChangesAsync(cancellationToken).ConfigureAwait(false);
        }
    }

    private static NotificationEntity ToEntity(AppNotification n) => new()
    {
        Id = n.Id,
        CreatedAtUtc = n.CreatedAtUtc,
        Category = n.Category.ToString(),
        Severity = n.Severity.ToString(),
        Title = n.Title,
        Message = n.Message,
        Details = n.Details,
        ContentTitle = n.ContentTitle,
        ContentId = n.ContentId,
        Target = n.Target.ToString(),
        IsRead = n.IsRead,
        Action = n.Action.ToString(),
        ActionArg = n.ActionArg,
        ExternalId = n.ExternalId
    };

    /// <summary>
    /// SpecifyKind stamps the stored time as UTC without converting it, and each enum falls back to
    /// a default when its stored text does not parse, such as a null or an unknown name.
    /// </summary>
    private static AppNotification ToDomain(NotificationEntity e) => new(
        Id: e.Id,
        CreatedAtUtc: DateTime.SpecifyKind(e.CreatedAtUtc, DateTimeKind.Utc),
        Category: Enum.TryParse<NotificationCategory>(e.Category, out var c) ? c : NotificationCategory.System,
        Severity: Enum.TryParse<NotificationSeverity>(e.Severity, out var s) ? s : NotificationSeverity.Info,
        Title: e.Title,
        Message: e.Message,
        Details: e.Details,
        ContentTitle: e.ContentTitle,
        ContentId: e.ContentId,
        Target: Enum.TryParse<NotificationTarget>(e.Target, out var t) ? t : NotificationTarget.None,
        IsRead: e.IsRead,
        Action: Enum.TryParse<NotificationAction>(e.Action, out var a) ? a : NotificationAction.None,
        ActionArg: e.ActionArg,
        ExternalId: e.ExternalId);
}
