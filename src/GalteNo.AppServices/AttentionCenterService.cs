/*
 * Tracks the dashboard's attention items and remembers, per stable key, when each was first seen
 * and whether it was dismissed. That map is stored as JSON under one key of the key/value store.
 * RefreshAsync records newly appearing keys, forgets keys that vanished and saves only on change.
 * The dismiss methods flag keys as dismissed. Each path then calls Publish to rebuild the visible
 * Entries and raise Changed. All three public operations run under one semaphore and share the
 * map, which is loaded once and then cached and mutated in place.
 */
using System.Text.Json;
using GalteNo.Storage;

namespace GalteNo.AppServices;

/// <inheritdoc cref="IAttentionCenterService"/>
public sealed class AttentionCenterService : IAttentionCenterService
{
    /// <summary>
    /// The whole remembered map is serialized under this single key.
    /// </summary>
    private const string StoreKey = "attention.center";

    private readonly IDashboardService _dashboard;
    private readonly IKeyValueRepository _store;

    /// <summary>
    /// A count of one lets only one load-modify-save sequence run at a time, and only code holding
    /// it writes _current and _remembered.
    /// </summary>
    private readonly SemaphoreSlim _gate = new(1, 1);
    /// <summary>
    /// Null until the first LoadAsync; after that the cached dictionary is returned, so the store
    /// is read at most once per instance.
    /// </summary>
    private Dictionary<string, Remembered>? _remembered;

    private sealed class Remembered
    {
        public DateTime First { get; set; }

        public bool Dismissed { get; set; }
    }

    /// <summary>
    /// The latest dashboard items paired with their keys, in dashboard order; DismissAllAsync
    /// dismisses exactly these.
    /// </summary>
    private List<(string Key, AttentionItem Item)> _current = [];

    /// <summary>Builds the service over the dashboard's observations and the key/value store.</summary>
    public AttentionCenterService(IDashboardService dashboard, IKeyValueRepository store)
    {
        _dashboard = dashboard;
        _store = store;
    }

    /// <inheritdoc />
    public IReadOnlyList<AttentionEntry> Entries { get; private set; } = Array.Empty<AttentionEntry>();

    /// <inheritdoc />
    public event EventHandler? Changed;

    /// <summary>The stable key an item is remembered under.</summary>
    public static string KeyOf(AttentionItem item) => item.Kind switch
    {
        AttentionKind.LowDisk => $"{item.Kind}|0|{item.Title}",
        AttentionKind.NewVersion => $"{item.Kind}|{item.ContentId}|{item.Message}",
        _ => $"{item.Kind}|{item.ContentId}",
    };

    /// <inheritdoc />
    public async Task RefreshAsync(CancellationToken cancellationToken = default)
    {
        // Fetched before taking the gate, so a slow dashboard call does not hold up dismissals.
        AttentionList list = await _dashboard.GetAttentionAsync(cancellationToken).ConfigureAwait(false);
        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            Dictionary<string, Remembered> remembered = await LoadAsync().ConfigureAwait(false);
            DateTime now = DateTime.UtcNow;
            // Items sharing a key share one remembered record, so dismissing one hides them all.
            _current = list.Items.Select(i => (KeyOf(i), i)).ToList();
            bool changed = false;
            foreach ((string key, _) in _current)
            {
                if (!remembered.ContainsKey(key))
                {
                    // Existing keys keep their first time and dismissal, so a dismissed item stays
                    // hidden while it keeps appearing.
                    remembered[key] = new Remembered { First = now };
                    changed = true;
                }
            }
            HashSet<string> present = _current.Select(c => c.Key).ToHashSet(StringComparer.Ordinal);
            // Keys absent from this refresh are dropped, so an item that disappears and later
            // returns is new again: fresh time, not dismissed. ToList copies the keys so removal
            // is safe.
            foreach (string key in remembered.Keys.Where(k => !present.Contains(k)).ToList())
            {
                remembered.Remove(key);
                changed = true;
            }
            if (changed)
            {
                await SaveAsync(remembered).ConfigureAwait(false);
            }
            // Published even without a save, since _current was just replaced.
            Publish(remembered);
        }
        finally
        {
            _gate.Release();
        }
    }

    /// <inheritdoc />
    public async Task DismissAsync(string key)
    {
        await _gate.WaitAsync().ConfigureAwait(false);
        try
        {
            Dictionary<string, Remembered> remembered = await LoadAsync().ConfigureAwait(false);
            // An unknown key saves nothing but still republishes.
            if (remembered.TryGetValue(key, out Remembered? entry))
            {
                entry.Dismissed = true;
                await SaveAsync(remembered).ConfigureAwait(false);
            }
            Publish(remembered);
        }
        finally
        {
            _gate.Release();
        }
    }

    /// <inheritdoc />
    public async Task DismissAllAsync()
    {
        await _gate.WaitAsync().ConfigureAwait(false);
        try
        {
            Dictionary<string, Remembered> remembered = await LoadAsync().ConfigureAwait(false);
            foreach ((string key, _) in _current)
            {
                if (remembered.TryGetValue(key, out Remembered? entry))
                {
                    entry.Dismissed = true;
                }
            }
            // Saved unconditionally, even when no current key was found.
            await SaveAsync(remembered).ConfigureAwait(false);
            Publish(remembered);
        }
        finally
        {
            _gate.Release();
        }
    }

    private void Publish(Dictionary<string, Remembered> remembered)
    {
        // Dismissed or unknown keys are dropped; remembered[c.Key] cannot miss after the filter.
        // Highest severity comes first, and ties show the newest first-seen time first.
        Entries = _current
            .Where(c => remembered.TryGetValue(c.Key, out Remembered? e) && !e.Dismissed)
            .Select(c => new AttentionEntry(c.Key, c.Item, remembered[c.Key].First))
            .OrderByDescending(e => e.Item.Severity)
            .ThenByDescending(e => e.FirstSeenUtc)
            .ToList();
        // Raised synchronously while the gate is still held.
        Changed?.Invoke(this, EventArgs.Empty);
    }

    private async Task<Dictionary<string, Remembered>> LoadAsync()
    {
        if (_remembered is not null)
        {
            return _remembered;
        }
        try
        {
            string? json = await _store.GetAsync(StoreKey).ConfigureAwait(false);
            _remembered = string.IsNullOrWhiteSpace(json)
                ? new Dictionary<string, Remembered>()
                : JsonSerializer.Deserialize<Dictionary<string, Remembered>>(json) ?? new();
        }
        catch (JsonException)
        {
            // Only malformed JSON is absorbed, starting from an empty map that the next save
            // overwrites; store failures propagate.
            _remembered = new Dictionary<string, Remembered>();
        }
        return _remembered;
    }

    private Task SaveAsync(Dictionary<string, Remembered> remembered) =>
        _store.SetAsync(StoreKey, JsonSerializer.Serialize(remembered));
}
