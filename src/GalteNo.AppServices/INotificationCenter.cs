using GalteNo.Domain.Notifications;

namespace GalteNo.AppServices;

/// <summary>
/// Backend for native notification publishers (downloads, launches, playtime sync, site
/// inbox) and the notifications page. The center owns read state, retention, and the on-disk
/// shape; presentation channels (tray message, toast) subscribe to <see cref="Published"/>
/// and must not re-enter the center from their handlers.
/// </summary>
public interface INotificationCenter
{
    /// <summary>
    /// Stored notifications, kept across runs on disk.
    /// </summary>
    IReadOnlyList<AppNotification> Items { get; }
    /// <summary>
    /// Count of items not yet read; MarkRead and MarkAllRead lower it.
    /// </summary>
    int UnreadCount { get; }

    /// <summary>
    /// Raised on any change to items or read state, so the notifications page refreshes.
    /// </summary>
    event EventHandler? Changed;

    /// <summary>Fired after a real insert (not dedups) so the tray channel can show a balloon.</summary>
    event EventHandler<AppNotification>? Published;

    /// <summary>Fired after <see cref="MarkRead"/>/<see cref="MarkAllRead"/> actually cleared at least one unread item, so a
    /// tray channel can dismiss its own balloon for those notifications. The list never contains an already-read id.</summary>
    event EventHandler<IReadOnlyList<AppNotification>>? MarkedRead;

    /// <summary>
    /// Loads the stored notifications; call before Publish so nothing on disk is overwritten.
    /// </summary>
    Task InitializeAsync(CancellationToken cancellationToken = default);

    /// <summary>Stores the draft and returns the stored item, or the existing one when the dedup key matched.</summary>
    AppNotification Publish(NotificationDraft draft);

    /// <summary>
    /// Marks one notification read; raises MarkedRead only when it was unread.
    /// </summary>
    void MarkRead(Guid id);
    void MarkAllRead();
    /// <summary>
    /// Deletes one notification, read or not.
    /// </summary>
    void Delete(Guid id);
    /// <summary>
    /// Removes every notification.
    /// </summary>
    void Clear();

    /// <summary>Deletes every notification matching the predicate (publishers retracting their own obsolete entries). Returns the count removed.</summary>
    int RemoveWhere(Func<AppNotification, bool> match);
}
