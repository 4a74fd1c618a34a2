/*
 * Keeps a newest-first in-memory list of app notifications and mirrors every change to a
 * repository without blocking callers. State changes happen under `_lock`, and events are raised
 * only after the lock is released. `InitializeAsync` prunes stored history and then loads it,
 * keeping anything published in the meantime. `Publish` returns the existing entry for a repeated
 * `ExternalId`, folds drafts that share a `MergeKey` within `MergeWindow` into one entry, and
 * otherwise inserts a new entry and trims the list. The read, delete and clear methods update the
 * list, queue a repository write through `Persist`, and report items that stopped being unread
 * through `MarkedRead`.
 */
using System.Runtime.Versioning;
using GalteNo.Domain.Notifications;
using GalteNo.Storage;
using Microsoft.Extensions.Logging;

namespace GalteNo.AppServices;

[SupportedOSPlatform("windows")]
internal sealed class NotificationCenter(INotificationRepository repository, TimeProvider time, ILogger<NotificationCenter> logger) : INotificationCenter
{
    /// <summary>
    /// Upper bound on the in-memory list; `Publish` trims past it, and `InitializeAsync` passes it
    /// to the repository prune.
    /// </summary>
    public const int MaxItems = 300;
    public static readonly TimeSpan Retention = TimeSpan.FromDays(90);
    /// <summary>
    /// The window is measured from the last merge, not the first: drafts at 0s, 15s and 30s all
    /// merge, but a further one at 55s starts a new entry (25s &gt; 20s).
    /// </summary>
    public static readonly TimeSpan MergeWindow = TimeSpan.FromSeconds(20);
    /// <summary>
    /// Guards `_items` and `_merges`; events are never raised while it is held.
    /// </summary>
    private readonly object _lock = new();
    /// <summary>
    /// Guards only `_tail`, so queuing writes never contends with list access.
    /// </summary>
    private readonly object _chain = new();
    private Task _tail = Task.CompletedTask;

    /// <summary>
    /// `At` is moved forward on each merge, and `Names` collects one title per merged draft.
    /// </summary>
    private sealed class MergeState(Guid id, DateTime at, List<string> names)
    {
        public Guid Id { get; } = id;
        public DateTime At { get; set; } = at;
        public List<string> Names { get; } = names;
    }

    /// <summary>
    /// Replaced wholesale by several methods, so readers must take `_lock` and copy.
    /// </summary>
    private List<AppNotification> _items = [];
    /// <summary>
    /// Entries are removed only by `Clear`; stale ones are ignored by the window check in
    /// `Publish`.
    /// </summary>
    private readonly Dictionary<string, MergeState> _merges = [];

    public event EventHandler? Changed;
    public event EventHandler<AppNotification>? Published;
    public event EventHandler<IReadOnlyList<AppNotification>>? MarkedRead;

    public IReadOnlyList<AppNotification> Items { get { lock (_lock) return [.. _items]; } }
    public int UnreadCount { get { lock (_lock) return _items.Count(n => !n.IsRead); } }

    public async Task InitializeAsync(CancellationToken cancellationToken = default)
    {
        try
        {
            // Pruning first means the loaded history already respects `Retention` and `MaxItems`.
            await repository.PruneAsync(time.GetUtcNow().UtcDateTime - Retention, MaxItems, cancellationToken).ConfigureAwait(false);
            var stored = await repository.GetAllAsync(cancellationToken).ConfigureAwait(false);
            lock (_lock)
            {
                // An event may have been published while the history was loading - keep it.
                var fresh = _items.Where(i => stored.All(s => s.Id != i.Id)).ToList();
                // Entries published during the load have ids absent from the stored set, and both
                // sources are merged into one date-sorted list.
                _items = [.. fresh.Concat(stored).OrderByDescending(n => n.CreatedAtUtc)];
            }
            Changed?.Invoke(this, EventArgs.Empty);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            // Cancellation propagates, while other failures leave the center working with whatever
            // is in memory.
            logger.LogWarning(ex, "Could not load the notification history");
        }
    }

    public AppNotification Publish(NotificationDraft draft)
    {
        ArgumentNullException.ThrowIfNull(draft);
        var now = time.GetUtcNow().UtcDateTime;
        // Every path past the lock either assigns this or returns early.
        AppNotification entry = null!;
        var merged = false;
        lock (_lock)
        {
            if (draft.ExternalId is not null)
            {
                var existing = _items.FirstOrDefault(n => n.ExternalId == draft.ExternalId);
                // A repeated external event returns the existing entry without persisting or
                // raising events.
                if (existing is not null) return existing;
            }
            if (draft.MergeKey is not null && _merges.TryGetValue(draft.MergeKey, out var state) && now - state.At <= MergeWindow)
            {
                // If the merged entry was deleted, the index is -1 and the draft falls through to
                // become a new entry that replaces this merge state.
                var index = _items.FindIndex(n => n.Id == state.Id);
                if (index >= 0)
                {
                    state.Names.Add(draft.ContentTitle ?? draft.Message);
                    state.At = now;
                    entry = _items[index] with
                    {
                        CreatedAtUtc = now,
                        Title = draft.Title + " (" + Common.Formatting.PersianFormat.Number(state.Names.Count) + ")",
                        Message = NamesLine(state.Names),
                        IsRead = false,
                        ContentTitle = null,
                        ContentId = null,
                        // A finished download that later fails stays a "done" notification: opening a
                        // finished entry must still go to what landed, not to the page that failed.
                        Target = draft.Target is NotificationTarget.GameDetails ? NotificationTarget.InstalledGames : draft.Target,
                        Action = NotificationAction.None,
                        ActionArg = null
                    };
                    // The merged entry now carries the newest timestamp, so it moves to the front.
                    _items.RemoveAt(index);
                    _items.Insert(0, entry);
                    merged = true;
                }
            }
            if (!merged)
            {
                // A draft may supply a past `CreatedAtUtc`, which is why the list is re-sorted
                // below instead of relying on the front insert.
                entry = new AppNotification(Guid.NewGuid(), draft.CreatedAtUtc ?? now, draft.Category, draft.Severity,
                    draft.Title, draft.Message, draft.Details,
                    draft.ContentTitle, draft.ContentId, draft.Target, false, draft.Action, draft.ActionArg,
                    draft.ExternalId);
                _items.Insert(0, entry);
                _items = [.. _items.OrderByDescending(n => n.CreatedAtUtc)];
                // Sorted newest-first, so the oldest entries are dropped.
                if (_items.Count > MaxItems)
                    _items.RemoveRange(MaxItems, _items.Count - MaxItems);
                if (draft.MergeKey is not null)
                    _merges[draft.MergeKey] = new MergeState(entry.Id, now, [draft.ContentTitle ?? draft.Message]);
            }
        }
        var toStore = entry;
        // A merge rewrites an existing row, so it is stored as an update rather than an add.
        Persist(() => merged
            ? repository.UpdateAsync(toStore)
            : repository.AddAsync(toStore));
        // `Quiet` only suppresses `Published`; list listeners still see the change.
        if (!draft.Quiet) Published?.Invoke(this, entry);
        Changed?.Invoke(this, EventArgs.Empty);
        return entry;
    }

    /// <summary>
    /// More than three names shows the first three followed by a suffix with the remaining count,
    /// so five names yields three names plus a count of two.
    /// </summary>
    internal static string NamesLine(IReadOnlyList<string> names) =>
        names.Count > 3
            ? string.Join("، ", names.Take(3)) + " و " + Common.Formatting.PersianFormat.Number(names.Count - 3) + " مورد دیگر"
            : string.Join("، ", names);

    public void MarkRead(Guid id)
    {
        AppNotification updated;
        lock (_lock)
        {
            var index = _items.FindIndex(n => n.Id == id);
            // An unknown id or an already-read entry is a no-op, with no write and no events.
            if (index < 0 || _items[index].IsRead) return;
            _items[index] = _items[index] with { IsRead = true };
            updated = _items[index];
        }
        Persist(() => repository.MarkReadAsync(id));
        MarkedRead?.Invoke(this, [updated]);
        Changed?.Invoke(this, EventArgs.Empty);
    }

    public void MarkAllRead()
    {
        List<AppNotification> wasUnread;
        lock (_lock)
        {
            if (_items.All(n => n.IsRead)) return;
            // Captured before the flip so listeners receive only the entries that actually
            // changed.
            wasUnread = _items.Where(n => !n.IsRead).ToList();
            _items = [.. _items.Select(n => n with { IsRead = true })];
        }
        Persist(() => repository.MarkAllReadAsync());
        MarkedRead?.Invoke(this, wasUnread);
        Changed?.Invoke(this, EventArgs.Empty);
    }

    public void Delete(Guid id)
    {
        AppNotification? removed;
        lock (_lock)
        {
            removed = _items.FirstOrDefault(n => n.Id == id);
            if (removed is null) return;
            _items.Remove(removed);
        }
        Persist(() => repository.DeleteAsync(id));
        // Deletion counts as read for listeners only for unread entries that carry an
        // `ExternalId`.
        if (removed is not null && !removed.IsRead && removed.ExternalId is not null)
            MarkedRead?.Invoke(this, [removed]);
        Changed?.Invoke(this, EventArgs.Empty);
    }

    public int RemoveWhere(Func<AppNotification, bool> match)
    {
        ArgumentNullException.ThrowIfNull(match);
        List<AppNotification> removed;
        lock (_lock)
        {
            removed = _items.Where(match).ToList();
            if (removed.Count == 0) return 0;
            _items = [.. _items.Except(removed)];
        }
        foreach (var item in removed)
        {
            var id = item.Id;
            // One delete per item, queued in list order; `id` is copied so each closure holds its
            // own value.
            Persist(() => repository.DeleteAsync(id));
        }
        var unreadGames = removed.Where(n => !n.IsRead && n.ExternalId is not null).ToList();
        if (unreadGames.Count > 0)
            MarkedRead?.Invoke(this, unreadGames);
        Changed?.Invoke(this, EventArgs.Empty);
        return removed.Count;
    }

    public void Clear()
    {
        List<AppNotification> wasUnread;
        lock (_lock)
        {
            if (_items.Count == 0) return;
            wasUnread = _items.Where(n => !n.IsRead && n.ExternalId is not null).ToList();
            _items = [];
            // Dropping merge state keeps later drafts from looking up ids that no longer exist.
            _merges.Clear();
        }
        Persist(() => repository.ClearAsync());
        if (wasUnread.Count > 0)
            MarkedRead?.Invoke(this, wasUnread);
        Changed?.Invoke(this, EventArgs.Empty);
    }

    private void Persist(Func<Task> write)
    {
        // Writes reach the database in the order they were made, each on its own thread-pool slot,
        // so the UI never waits on the database and a write never outruns the one before it.
        lock (_chain)
            _tail = _tail.ContinueWith(async _ =>
            {
                // Failures are logged instead of thrown so the chain's tail stays completed and
                // later writes still run.
                try { await write().ConfigureAwait(false); }
                catch (Exception ex) { logger.LogWarning(ex, "Could not save a notification change"); }
            }, TaskScheduler.Default).Unwrap();
    }
}
