using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.Json;

namespace GalteNo.Domain.Library;

/// <summary>A named filter over the library (driven by <c>?filter=</c>), optionally narrowed by a
/// text search. Saved with the rest of <see cref="MyGamesState"/>.</summary>
public sealed record CollectionDefinition(string Id, string Name, string Filter, string? Search, IReadOnlyList<int>? GameIds = null)
{
    /// <summary>True for a hand-picked collection: its membership lives in <see cref="GameIds"/>, not
    /// in a server query. Other collections leave this <c>false</c>.</summary>
    public bool IsManual => GameIds is not null;
}

/// <summary>
/// The /my-games state: which games the user has hidden, and some small library
/// appearance knobs (card size…). Serialised to JSON.
/// </summary>
public sealed record MyGamesState
{
    /// <summary>
    /// Shared instance returned by every fallback path in Parse; records are immutable, so callers
    /// derive changes with "with".
    /// </summary>
    public static MyGamesState Empty { get; } = new();

    public IReadOnlyList<int> HiddenIds { get; init; } = [];

    /// <summary>
    /// Saved filters over the library (each pairs a <c>?filter=</c> key with an optional search).
    /// <see cref="CollectionsUpdatedAtUtc"/> and <see cref="CollectionsOwner"/> ride with this list.
    /// </summary>
    public IReadOnlyList<CollectionDefinition> Collections { get; init; } = [];

    /// <summary>"Small" | "Medium" | "Large" — drives the library poster-card width.</summary>
    public string CardSize { get; init; } = "Medium";

    /// <summary>When <see cref="Collections"/> was last saved.</summary>
    public DateTime? CollectionsUpdatedAtUtc { get; init; }

    /// <summary>Who the saved <see cref="Collections"/> belong to, or null for anonymous.</summary>
    public string? CollectionsOwner { get; init; }

    /// <summary>Cross-session active ("pinned") collection — <c>null</c> = the default tabs view.</summary>
    public string? ActiveCollectionId { get; init; }

    /// <summary>Per-game custom cover: appid → image URL. Absent = use the default artwork.</summary>
    public IReadOnlyDictionary<int, string> CustomCovers { get; init; } = new Dictionary<int, string>();

    // Property names are the storage format: existing saved state already uses these exact keys,
    // so renaming any property would silently drop a user's saved collections and custom covers
    // rather than migrate them.
    private sealed class StateDto
    {
        public List<int>? HiddenIds { get; set; }
        public List<CollectionDto>? Collections { get; set; }
        public string? CardSize { get; set; }
        public string? ActiveCollectionId { get; set; }
        public DateTime? CollectionsUpdatedAtUtc { get; set; }
        public string? CollectionsOwner { get; set; }
        /// <summary>
        /// JSON object keys are always strings, so covers are stored with the appid as text and
        /// converted back to int in Parse; a key that does not parse as an integer, or a blank URL,
        /// is dropped there.
        /// </summary>
        public Dictionary<string, string>? CustomCovers { get; set; }
    }
    private sealed class CollectionDto
    {
        public string? Id { get; set; }
        public string? Name { get; set; }
        public string? Filter { get; set; }
        public string? Search { get; set; }
        /// <summary>
        /// Null and empty mean different things: null makes a filter-driven collection, while an
        /// empty list is a hand-picked collection with no games yet.
        /// </summary>
        public List<int>? GameIds { get; set; }
    }

    /// <summary>
    /// Compact output keeps stored state small; the property names in StateDto are the keys
    /// written.
    /// </summary>
    private static readonly JsonSerializerOptions Options = new() { WriteIndented = false };

    /// <summary>Valid persisted card-size values.</summary>
    public static readonly string[] CardSizes = ["Small", "Medium", "Large"];

    /// <summary>
    /// Blank or whitespace input is treated as "no saved state" and returns Empty.
    /// </summary>
    public static MyGamesState Parse(string json)
    {
        if (string.IsNullOrWhiteSpace(json))
            return Empty;
        try
        {
            // The JSON literal "null" deserializes to a null DTO rather than throwing, hence the
            // check below.
            var dto = JsonSerializer.Deserialize<StateDto>(json, Options);
            if (dto is null)
                return Empty;
            // Normalize a tampered/garbage size back to the default.
            var size = System.Array.IndexOf(CardSizes, dto.CardSize) >= 0 ? dto.CardSize! : "Medium";
            // Each field is normalized on its own. Duplicate hidden or collection game ids are
            // removed. Collections missing an Id or Name are skipped. A missing Filter becomes
            // "All", and a blank search or owner becomes null. For example, HiddenIds [5,5,7]
            // loads as [5,7].
            return new MyGamesState
            {
                HiddenIds = (dto.HiddenIds ?? []).Distinct().ToList(),
                Collections = (dto.Collections ?? [])
                    .Where(c => !string.IsNullOrWhiteSpace(c.Id) && !string.IsNullOrWhiteSpace(c.Name))
                    .Select(c => new CollectionDefinition(c.Id!, c.Name!.Trim(), c.Filter ?? "All",
                        string.IsNullOrWhiteSpace(c.Search) ? null : c.Search!.Trim(),
                        c.GameIds?.Distinct().ToList()))
                    .ToList(),
                CardSize = size,
                CollectionsUpdatedAtUtc = dto.CollectionsUpdatedAtUtc,
                CollectionsOwner = string.IsNullOrWhiteSpace(dto.CollectionsOwner) ? null : dto.CollectionsOwner,
                ActiveCollectionId = dto.ActiveCollectionId,
                CustomCovers = (dto.CustomCovers ?? new Dictionary<string, string>())
                    .Where(kv => int.TryParse(kv.Key, NumberStyles.Integer, CultureInfo.InvariantCulture, out _) && !string.IsNullOrWhiteSpace(kv.Value))
                    .ToDictionary(kv => int.Parse(kv.Key, CultureInfo.InvariantCulture), kv => kv.Value),
            };
        }
        catch (JsonException)
        {
            // Malformed JSON or a value of the wrong type yields a fresh empty state instead of
            // failing the page.
            return Empty;
        }
    }

    /// <summary>
    /// Writes the same DTO shape Parse reads, so output from here loads back unchanged. Cover keys
    /// are formatted with the invariant culture to match the invariant parse.
    /// </summary>
    public string ToJson() => JsonSerializer.Serialize(new StateDto
    {
        HiddenIds = [.. HiddenIds],
        Collections = [.. Collections.Select(c => new CollectionDto { Id = c.Id, Name = c.Name, Filter = c.Filter, Search = c.Search, GameIds = c.GameIds?.ToList() })],
        CardSize = CardSize,
        CollectionsUpdatedAtUtc = CollectionsUpdatedAtUtc,
        CollectionsOwner = CollectionsOwner,
        ActiveCollectionId = ActiveCollectionId,
        CustomCovers = CustomCovers.ToDictionary(kv => kv.Key.ToString(CultureInfo.InvariantCulture), kv => kv.Value),
    }, Options);
}
