using System.Linq;
using System.Text.Json.Serialization;

namespace GalteNo.Domain.Translation;

/// <summary>One named set of capture areas.</summary>
/// <param name="Name">The name shown for the profile.</param>
/// <param name="Areas">The areas of this profile.</param>
public sealed record AreaProfile(
    [property: JsonPropertyName("name")]
    string Name,
    [property: JsonPropertyName("areas")]
    CaptureAreas Areas);

/// <summary>The user's named area profiles, one of which is active.</summary>
public sealed record AreaProfiles
{
    /// <summary>The most profiles kept.</summary>
    public const int MaxProfiles = 8;
    /// <summary>The name given to a profile that has none, and to the single profile of
    /// <see cref="FromSingle"/>.</summary>
    public const string DefaultName = "پیش\u200Cفرض";

    /// <summary>The profiles.</summary>
    [JsonPropertyName("items")]
    public required IReadOnlyList<AreaProfile> Items { get; init; }

    /// <summary>The index of the active profile.</summary>
    [JsonPropertyName("active")]
    public required int ActiveIndex { get; init; }

    /// <summary>The profile at <see cref="ActiveIndex"/>.</summary>
    [JsonIgnore]
    public AreaProfile Active => Items[ActiveIndex];

    /// <summary>A one-profile set holding these areas (or the whole screen when none are given)
    /// under <see cref="DefaultName"/>.</summary>
    public static AreaProfiles FromSingle(CaptureAreas? areas) => new()
    {
        Items = [new AreaProfile(DefaultName, areas ?? CaptureAreas.Whole)], ActiveIndex = 0,
    };

    /// <summary>The profiles normalized: null entries skipped, at most <see cref="MaxProfiles"/>,
    /// blank names replaced by <see cref="DefaultName"/>, names trimmed to 40 characters and made
    /// unique, and never an empty set.</summary>
    public static AreaProfiles Create(IEnumerable<AreaProfile?> items, int activeIndex)
    {
        var all = new List<AreaProfile>();
        var used = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var p in items ?? [])
        {
            if (p is null || all.Count >= MaxProfiles) continue;
            var name = string.IsNullOrWhiteSpace(p.Name) ? DefaultName : p.Name.Trim();
            name = name.Length > 40 ? name[..40] : name;
            var unique = name;
            for (var n = 2; !used.Add(unique); unique = $"{name} {n++}")
            {
                // A duplicate name gets a numeric suffix.
            }
            var areas = p.Areas ?? CaptureAreas.Whole;
            all.Add(new AreaProfile(unique, CaptureAreas.Create(areas.Includes, areas.Excludes)));
        }
        if (all.Count == 0) return FromSingle(null);
        return new AreaProfiles { Items = all, ActiveIndex = Math.Clamp(activeIndex, 0, all.Count - 1) };
    }

    /// <summary>A set with the active profile's areas replaced; the others are kept.</summary>
    public AreaProfiles WithActiveAreas(CaptureAreas areas)
        => Create(Items.Select((p, i) => i == ActiveIndex ? p with { Areas = areas } : p), ActiveIndex);

    /// <summary>The same profiles with another one active, the index wrapped around the list.</summary>
    public AreaProfiles WithActive(int index)
        => new() { Items = Items, ActiveIndex = ((index % Items.Count) + Items.Count) % Items.Count };

    /// <summary>The next profile, wrapping to the first.</summary>
    public AreaProfiles Next() => WithActive(ActiveIndex + 1);
}
