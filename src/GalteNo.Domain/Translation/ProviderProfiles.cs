using System.Text.Json;
using System.Text.Json.Serialization;

namespace GalteNo.Domain.Translation;

/// <summary>The non-secret settings of every translation provider, keyed by kind.</summary>
public sealed record ProviderProfiles
{
    /// <summary>The profile of the given provider; empty when none has been saved yet.</summary>
    public TranslationProviderProfile Get(TranslationProviderKind kind) =>
        Items.TryGetValue(kind.ToString(), out var profile) ? profile : new TranslationProviderProfile(null, null, null, null);

    /// <summary>These profiles with one provider's profile replaced.</summary>
    public ProviderProfiles With(TranslationProviderKind kind, TranslationProviderProfile profile)
    {
        // A copy, so the profiles this was called on keep their own dictionary unchanged.
        var items = Items.ToDictionary(p => p.Key, p => p.Value);
        items[kind.ToString()] = profile;

        return new ProviderProfiles { Items = items };
    }

    /// <summary>
    /// The stored JSON key; renaming it makes every saved value read back as an empty set.
    /// </summary>
    [JsonPropertyName("items")]
    public IReadOnlyDictionary<string, TranslationProviderProfile> Items { get; init; } =
        new Dictionary<string, TranslationProviderProfile>();

    public string Serialize() => JsonSerializer.Serialize(this);

    /// <summary>
    /// The stored profiles, or <c>null</c> when the value is empty or cannot be read.
    /// </summary>
    public static ProviderProfiles? Parse(string json)
    {
        if (string.IsNullOrWhiteSpace(json))
        {
            return null;
        }

        // Only malformed JSON is caught; a literal "null" deserializes to null without throwing.
        try
        {
            return JsonSerializer.Deserialize<ProviderProfiles>(json);
        }
        catch (JsonException)
        {
            return null;
        }
    }
}
