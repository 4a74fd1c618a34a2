namespace GalteNo.AppServices;
 
/// <summary>
/// One box shown as one thing, whether it is one file or one per part.
/// </summary>
/// <remarks>
/// A game split into many parts would otherwise show as many near-identical rows. This is what
/// stands in front of a group of them, so the parts of a game are moved, stopped or deleted as the
/// single thing it is, and each of the parts is touched.
/// </remarks>
public sealed record QueueEntry(string GroupKey, IReadOnlyList<Guid> PartIds, bool IsActive);
 
public static class QueueOrderLogic
{
    /// <summary>
    /// Every separate download grouped into what the player scheduled, and put in the order it
    /// goes.
    /// </summary>
    /// <remarks>Active first, and the rest in the order of their first waiting part.</remarks>
    public static IReadOnlyList<QueueEntry> Build(IEnumerable<DownloadTaskView> views)
    {
        ArgumentNullException.ThrowIfNull(views);

        // Only parts that still hold a queue position are listed.
        return views
            .Where(v => v.QueuePosition is not null)
            .GroupBy(v => $"{v.ContentId}|{v.BoxTitle}")
            .Select(g =>
            {
                var parts = g.OrderBy(v => v.QueuePosition).ToList();
                var entry = new QueueEntry(
                    g.Key,
                    [.. parts.Select(p => p.Id)],
                    parts.Any(p => p.Status == "Active"));
                // The entry is placed by its earliest waiting part; the list is never empty
                // because every group has at least one part.
                return (Entry: entry, FirstPosition: parts[0].QueuePosition!.Value);
            })
            .OrderBy(x => x.Entry.IsActive ? 0 : 1)
            .ThenBy(x => x.FirstPosition)
            .Select(x => x.Entry)
            .ToList();
    }
 
    /// <summary>
    /// The ids to write back, in their new order, once <paramref name="groupKey"/> has been moved
    /// by <paramref name="delta"/>.
    /// </summary>
    /// <remarks>Only the ones that are still waiting; an active one is kept out of the renumbering.
    /// Clamped rather than rejected, so double-clicking "down" on the bottom row
    /// does nothing instead of being an error the player did not make.</remarks>
    public static IReadOnlyList<Guid> AfterMove(IReadOnlyList<QueueEntry> queue, string groupKey, int delta)
    {
        ArgumentNullException.ThrowIfNull(queue);

        // Positions are counted among waiting entries only, so a delta of 1 skips over any active
        // entry in between.
        var waiting = queue.Where(e => !e.IsActive).ToList();
        var index = waiting.FindIndex(e => e.GroupKey == groupKey);
        if (index >= 0)
        {
            var entry = waiting[index];
            waiting.RemoveAt(index);
            // After the removal the list is one shorter, so Count is a valid end slot. Example:
            // four waiting, the third moved by +5 clamps to index 3, the bottom.
            waiting.Insert(Math.Clamp(index + delta, 0, waiting.Count), entry);
        }

        // An unknown key leaves the order as it was, and the ids are still returned for writing
        // back.
        return waiting.SelectMany(e => e.PartIds).ToList();
    }
 
    /// <summary>
    /// The ids to write back once <paramref name="groupKey"/> has been asked to go next.
    /// </summary>
    public static IReadOnlyList<Guid> AfterNext(IReadOnlyList<QueueEntry> queue, string groupKey)
    {
        ArgumentNullException.ThrowIfNull(queue);

        var waiting = queue.Where(e => !e.IsActive).ToList();
        var index = waiting.FindIndex(e => e.GroupKey == groupKey);
        // Index 0 is already next and -1 is unknown or active; both leave the order unchanged.
        if (index > 0)
        {
            var entry = waiting[index];
            waiting.RemoveAt(index);
            waiting.Insert(0, entry);
        }

        return waiting.SelectMany(e => e.PartIds).ToList();
    }
}
