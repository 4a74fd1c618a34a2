namespace GalteNo.TranslationAgent.Translation;

using GalteNo.Domain.Translation;

/// <summary>
/// The agent's mid-session glossary replica: the preloaded entries plus entries the agent itself
/// commits, which are marked dirty for shipping to the host. One lock guards reads, writes and
/// flush takes.
/// </summary>
internal sealed class GlossaryStore
{
    private readonly object _gate = new();
    private readonly Dictionary<string, GlossaryEntry> _entries = new();
    private readonly HashSet<string> _dirty = new();
    private GlossaryIndex? _index;

    public int Count { get { lock (_gate) return _entries.Count; } }

    /// <summary>Snapshot of the current rows; rebuilt lazily after a mutation.</summary>
    public GlossaryIndex Index
    {
        get
        {
            lock (_gate) return _index ??= new GlossaryIndex(_entries.Values.ToList());
        }
    }

    /// <summary>Session-start load (no dirty marking — these came FROM the host).</summary>
    public int Preload(IEnumerable<GlossaryEntry> entries)
    {
        var n = 0;
        lock (_gate)
        {
            foreach (var e in entries)
            {
                // Rows with a blank term or translation are dropped and not counted in the
                // returned total.
                if (string.IsNullOrWhiteSpace(e.Term) || string.IsNullOrWhiteSpace(e.Translation)) continue;
                // Preloaded rows overwrite by key; a later duplicate in the input replaces an
                // earlier one.
                _entries[e.Key] = e;
                n++;
            }
            // Clearing the index makes the next Index read rebuild it from the current rows.
            _index = null;
        }
        return n;
    }

    /// <summary>The agent committed a new row mid-session: install + mark dirty. False when the key existed (a preloaded or earlier entry wins — first author keeps the row).</summary>
    public bool Add(GlossaryEntry entry)
    {
        lock (_gate)
        {
            // TryAdd keeps the existing row, so an agent commit never overwrites a preloaded
            // entry.
            if (!_entries.TryAdd(entry.Key, entry)) return false;
            _dirty.Add(entry.Key);
            _index = null;
            return true;
        }
    }

    /// <summary>Bump usage for rows that hit, marking them dirty.</summary>
    public void Touch(IEnumerable<GlossaryEntry> used)
    {
        lock (_gate)
            foreach (var e in used)
                if (_entries.TryGetValue(e.Key, out var cur))
                {
                    // Entries are replaced with a copied record, so an index built earlier keeps
                    // its old Uses values until rebuilt; the index is not cleared here.
                    _entries[e.Key] = cur with { Uses = cur.Uses + 1 };
                    _dirty.Add(e.Key);
                }
    }

    /// <summary>Take up to <paramref name="max"/> dirty rows for flushing (order-insensitive).</summary>
    public IReadOnlyList<GlossaryEntry> TakeDirty(int max)
    {
        lock (_gate)
        {
            var take = _dirty.Take(max).ToList();
            var list = new List<GlossaryEntry>(take.Count);
            foreach (var k in take)
            {
                _dirty.Remove(k);
                // A key with no row is removed from the dirty set without being returned.
                if (_entries.TryGetValue(k, out var e)) list.Add(e);
            }
            return list;
        }
    }

    /// <summary>Host refused/failed the batch — keep the rows dirty for the next flush.</summary>
    public void Requeue(IEnumerable<GlossaryEntry> entries)
    {
        lock (_gate)
            foreach (var e in entries)
                if (_entries.ContainsKey(e.Key)) _dirty.Add(e.Key);
    }

    public int DirtyCount { get { lock (_gate) return _dirty.Count; } }
}
