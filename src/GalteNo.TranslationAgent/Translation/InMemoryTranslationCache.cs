namespace GalteNo.TranslationAgent.Translation;

/// <summary>
/// The agent's local memory tier: a bounded map with least-recently-used eviction that records
/// which entries were added or changed since the last flush, so the daemon can send the server
/// only what is new instead of every line it has ever seen.
/// </summary>
/// <remarks>
/// Not thread-safe beyond its own lock: every method takes the gate, so a flush running on the
/// daemon's background loop and a hot-path lookup can interleave without corrupting the cache.
/// A <c>TryGet</c> hit counts as use and refreshes recency, which is what makes eviction
/// remove the least recently useful entry rather than merely the oldest.
/// </remarks>
public sealed class InMemoryTranslationCache : ITranslationCacheStore
{
    /// <summary>Default bound on entries; an entry is roughly a translated line, so this is small.</summary>
    public const int DefaultCapacity = 1000;

    /// <summary>
    /// Always at least 1, enforced by the constructor, so eviction always finds a victim when the
    /// map is full.
    /// </summary>
    private readonly int _capacity;
    private readonly Dictionary<TranslationCacheKey, LinkedListNode<CacheRecord>> _entries;
    // Front is most recently used, back is the eviction candidate.
    private readonly LinkedList<CacheRecord> _order = new();
    // Changed entries awaiting a flush. Keyed so repeated edits of one line send once.
    private readonly Dictionary<TranslationCacheKey, CacheRecord> _dirty = new();
    private readonly object _gate = new();

    /// <summary>Creates a cache holding at most <paramref name="capacity"/> entries.</summary>
    public InMemoryTranslationCache(int capacity = DefaultCapacity)
    {
        // Zero capacity would make every Set evict before inserting, so the cache could never hold
        // anything.
        ArgumentOutOfRangeException.ThrowIfLessThan(capacity, 1);
        _capacity = capacity;
        // Presized to the bound, since Set evicts before inserting and the map never grows past
        // it.
        _entries = new Dictionary<TranslationCacheKey, LinkedListNode<CacheRecord>>(capacity);
    }

    /// <summary>The configured bound on entries.</summary>
    public int Capacity => _capacity;

    /// <summary>How many entries are currently held.</summary>
    public int Count
    {
        get
        {
            lock (_gate)
            {
                return _entries.Count;
            }
        }
    }

    /// <summary>How many changed entries are waiting for the next flush to the server.</summary>
    public int DirtyCount
    {
        get
        {
            lock (_gate)
            {
                return _dirty.Count;
            }
        }
    }

    /// <summary>How many lookups found an entry.</summary>
    public long Hits { get; private set; }

    /// <summary>How many lookups missed, and so fell to the server.</summary>
    public long Misses { get; private set; }

    /// <summary>How many entries the startup snapshot loaded.</summary>
    public long Preloaded { get; private set; }

    /// <inheritdoc />
    public bool TryGet(TranslationCacheKey key, out string translation)
    {
        // Hits and Misses are updated inside the gate, but their getters read without it, so a
        // reader may see a slightly stale count.
        lock (_gate)
        {
            if (_entries.TryGetValue(key, out var node))
            {
                _order.Remove(node);
                // Records are immutable, so the node gets a copy with the higher usage; a record
                // handed out earlier still shows the old count.
                node.Value = node.Value with { Usage = node.Value.Usage + 1 };
                _order.AddFirst(node);
                // Usage counts live in the entry, so a hit is also a change worth flushing.
                _dirty[key] = node.Value;
                translation = node.Value.Translation;
                Hits++;
                return true;
            }

            // The out value is empty rather than null on a miss; callers must check the return
            // value.
            translation = string.Empty;
            Misses++;
            return false;
        }
    }

    /// <inheritdoc />
    public void Set(TranslationCacheKey key, string translation, string? sourceText = null)
    {
        // A null translation would later be flushed to the server as an entry, so it is rejected
        // before the gate is taken.
        ArgumentNullException.ThrowIfNull(translation);
        var now = DateTime.UtcNow;
        lock (_gate)
        {
            if (_entries.TryGetValue(key, out var existing))
            {
                _order.Remove(existing);
                // A null source keeps the text already stored, so a plain Set never erases it.
                // CreatedUtc and Usage carry over unchanged.
                existing.Value = existing.Value with { Translation = translation, UpdatedUtc = now, Source = sourceText ?? existing.Value.Source };
                _order.AddFirst(existing);
                _dirty[key] = existing.Value;
                return;
            }

            // Evict before adding, so the count never goes past capacity, even for a moment.
            EvictIfFull();
            // A new entry starts with a usage of 1, so an entry set once and read once flushes
            // with 2.
            var record = new CacheRecord(key, sourceText ?? string.Empty, translation, now, now, 1, 0);
            _entries[key] = _order.AddFirst(record);
            _dirty[key] = record;
        }
    }

    /// <inheritdoc />
    public int Preload(IEnumerable<CacheRecord> records)
    {
        ArgumentNullException.ThrowIfNull(records);
        var loaded = 0;
        lock (_gate)
        {
            foreach (var record in records)
            {
                // Once the cache is full the rest of the snapshot is dropped, not swapped in, so
                // live entries are never evicted by preloaded ones.
                if (_entries.Count >= _capacity)
                {
                    break;
                }

                // The snapshot is locally known, so it should not be sent back to the server.
                if (!_entries.ContainsKey(record.Key))
                {
                    // Preloaded entries go to the back, so they are evicted before anything used
                    // in this session.
                    _entries[record.Key] = _order.AddLast(record);
                    loaded++;
                }
            }

            Preloaded += loaded;
        }

        return loaded;
    }

    /// <inheritdoc />
    public IReadOnlyList<CacheRecord> TakeDirty(int max)
    {
        ArgumentOutOfRangeException.ThrowIfLessThan(max, 1);
        lock (_gate)
        {
            if (_dirty.Count == 0)
            {
                return Array.Empty<CacheRecord>();
            }

            // Batch order follows the dictionary's enumeration, which is not guaranteed to be
            // insertion order. Entries beyond max stay dirty for the next call.
            var batch = _dirty.Values.Take(max).ToList();
            foreach (var record in batch)
            {
                // Entries are removed before sending. A failed send must hand the batch to
                // RestoreUnsent or the changes are lost.
                _dirty.Remove(record.Key);
            }

            return batch;
        }
    }

    /// <inheritdoc />
    public void RestoreUnsent(IEnumerable<CacheRecord> records)
    {
        ArgumentNullException.ThrowIfNull(records);
        lock (_gate)
        {
            foreach (var record in records)
            {
                // A newer local value wins over the one being returned.
                _dirty.TryAdd(record.Key, record);
            }
        }
    }

    // Caller holds the gate.
    private void EvictIfFull()
    {
        // Checked only before a new key is added; an update to an existing key never evicts.
        if (_entries.Count < _capacity)
        {
            return;
        }

        var oldest = _order.Last;
        if (oldest is not null)
        {
            _order.RemoveLast();
            // The entry is evicted from the map and the list but stays in the dirty set, so a
            // flush can still send it after eviction.
            _entries.Remove(oldest.Value.Key);
        }
    }
}
