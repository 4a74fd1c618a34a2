using System.Collections.Generic;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using GalteNo.Storage;

namespace GalteNo.AppServices;

/// <summary>Which desktop locations a game's shortcut goes to.</summary>
/// <remarks>Both is the answer for a game with no stored choice; only an explicit choice is stored.</remarks>
public sealed record ShortcutChoice(bool Desktop, bool StartMenu)
{
    /// <summary>
    /// A single shared instance; being a record, it compares by value with any new(true, true).
    /// </summary>
    public static ShortcutChoice Both { get; } = new(Desktop: true, StartMenu: true);
}

/// <summary>
/// The shortcut choice per game, keyed by its content id. A read-modify-write anywhere but here
/// loses one of two writes that race, so every write takes the gate for the whole round trip.
/// </summary>
internal sealed class ShortcutPreferenceService : IShortcutPreferenceService, System.IDisposable
{
    private const string Key = "shortcuts.choice.v1";

    private readonly IKeyValueRepository _store;
    private readonly SemaphoreSlim _gate = new(1, 1);

    public ShortcutPreferenceService(IKeyValueRepository store) => _store = store;

    public void Dispose() => _gate.Dispose();

    /// <summary>
    /// Reads take no gate, so a read racing a write sees either the full old map or the full new
    /// one, as stored.
    /// </summary>
    public async Task<ShortcutChoice> GetAsync(int contentId, CancellationToken cancellationToken = default) =>
        (await LoadAsync(cancellationToken).ConfigureAwait(false)).TryGetValue(contentId, out var choice)
            ? choice
            : ShortcutChoice.Both;

    public async Task SetAsync(int contentId, ShortcutChoice choice, CancellationToken cancellationToken = default)
    {
        // Cancellation while waiting throws before the gate is held, so the finally never releases
        // a gate that was not taken.
        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            // The whole map is loaded and written back inside the gate, so two games set at once
            // both keep their choice.
            var all = await LoadAsync(cancellationToken).ConfigureAwait(false);
            // Setting a choice equal to Both still stores it as an explicit choice.
            all[contentId] = choice;
            await _store.SetAsync(Key, JsonSerializer.Serialize(all), cancellationToken)
                .ConfigureAwait(false);
        }
        finally
        {
            _gate.Release();
        }
    }

    private async Task<Dictionary<int, ShortcutChoice>> LoadAsync(CancellationToken cancellationToken)
    {
        var json = await _store.GetAsync(Key, cancellationToken).ConfigureAwait(false);
        try
        {
            // A missing, blank, null or unreadable value reads as an empty map, so every game
            // falls back to Both and the next write replaces the bad value.
            return string.IsNullOrWhiteSpace(json)
                ? new Dictionary<int, ShortcutChoice>()
                : JsonSerializer.Deserialize<Dictionary<int, ShortcutChoice>>(json) ?? new();
        }
        catch (JsonException)
        {
            return new Dictionary<int, ShortcutChoice>();
        }
    }
}

/// <summary>
/// One site game's entry in the library.
/// </summary>
public sealed record SiteLibraryEntry(
    int ContentId,
    System.DateTime AddedAtUtc,
    string Title,
    string PersianTitle,
    string CoverUrl,
    int? ReleaseYear,
    bool IsFavorite = false);
