using System.Text.Json.Serialization;

namespace GalteNo.Domain.Translation;

/// <summary>
/// A provider's stored endpoint details: API key, model, base URL and an optional price per
/// million tokens. HasKey is derived and never serialized.
/// </summary>
public sealed record TranslationProviderProfile(
    [property: JsonPropertyName("key")] string ApiKey,
    [property: JsonPropertyName("model")] string Model,
    [property: JsonPropertyName("url")] string BaseUrl,
    [property: JsonPropertyName("price")] double? PricePerMillionTokens = null)
{
    /// <summary>
    /// Derived from ApiKey, so storing it could only disagree with the key; whitespace-only keys
    /// count as missing.
    /// </summary>
    [JsonIgnore]
    public bool HasKey => !string.IsNullOrWhiteSpace(ApiKey);
}
