using System.Net.Http;
using System.Text;
using System.Text.Json;
using GalteNo.Common.Results;

namespace GalteNo.TranslationAgent.Translation;

/// <summary>
/// Translates by calling the Google <c>GenerateContent</c> API.
/// </summary>
/// <remarks>
/// Request building and response parsing live here; the shared request flow belongs to
/// <see cref="LlmTranslationProviderBase"/>.
/// </remarks>
public sealed class GeminiTranslationProvider : LlmTranslationProviderBase
{
    /// <summary>The model used when the caller does not choose one.</summary>
    public const string DefaultModel = "gemini-2.5-flash";

    /// <summary>The base API endpoint, without the version path.</summary>
    public const string DefaultBaseUrl = "https://generativelanguage.googleapis.com/v1beta";

    private readonly string _apiKey;
    private readonly string _model;
    private readonly string _baseUrl;

    /// <summary>
    /// Creates a provider against the public endpoint.
    /// </summary>
    public GeminiTranslationProvider(string apiKey, string? model = null, string? baseUrl = null)
        : this(apiKey, model, baseUrl, new HttpClient { Timeout = TimeSpan.FromSeconds(30) }, ownsClient: true)
    {
    }

    /// <summary>
    /// Creates a provider, optionally building on a supplied <see cref="HttpClient"/>.
    /// </summary>
    /// <param name="ownsClient">True when this provider created the client and must dispose it.</param>
    public GeminiTranslationProvider(string apiKey, string? model, string? baseUrl, HttpClient client, bool ownsClient = false)
        : base(client, ownsClient)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(apiKey);
        _apiKey = apiKey.Trim();
        _model = string.IsNullOrWhiteSpace(model) ? DefaultModel : model.Trim();
        // The trailing slash is trimmed so joining "/models/" never produces a double slash.
        _baseUrl = (string.IsNullOrWhiteSpace(baseUrl) ? DefaultBaseUrl : baseUrl.Trim()).TrimEnd('/');
    }

    /// <inheritdoc />
    public override string ProviderId => "gemini";

    /// <inheritdoc />
    protected override HttpRequestMessage BuildRequest(string sourceText, string instruction, int attempt)
    {
        // Gemini 2.5 Flash models think before they answer, which costs time a real-time overlay
        // does not have, so thinking is switched off for them.
        var generationConfig = new Dictionary<string, object?>
        {
            ["temperature"] = 0,
        };
        // The check matches the model name by substring, so any model whose name contains
        // "2.5-flash" has thinking switched off.
        if (_model.Contains("2.5-flash", StringComparison.OrdinalIgnoreCase))
        {
            generationConfig["thinkingConfig"] = new Dictionary<string, object?> { ["thinkingBudget"] = 0 };
        }

        var body = new Dictionary<string, object?>
        {
            ["systemInstruction"] = new
            {
                parts = new[] { new { text = instruction } },
            },
            ["contents"] = new[]
            {
                new { role = "user", parts = new[] { new { text = sourceText } } },
            },
            ["generationConfig"] = generationConfig,
        };

        // The web-search tool is sent only for a research call on the first attempt, never on
        // the retry.
        if (Research && attempt == 0)
        {
            // An empty object turns the search tool on; the API takes its presence as the switch.
            body["tools"] = new[] { new Dictionary<string, object?> { ["google_search"] = new() } };
        }

        var json = JsonSerializer.Serialize(body);
        // The model name is escaped because it becomes part of the URL path, while the
        // ":generateContent" suffix is added after escaping.
        var request = new HttpRequestMessage(HttpMethod.Post, _baseUrl + "/models/" + Uri.EscapeDataString(_model) + ":generateContent")
        {
            Content = new StringContent(json, Encoding.UTF8, "application/json"),
        };
        // The key goes in a header, not the query string, so it does not show up in request URLs.
        request.Headers.TryAddWithoutValidation("x-goog-api-key", _apiKey);
        return request;
    }

    /// <inheritdoc />
    protected override bool ShouldRetryAfterBadRequest(string responseBody)
    {
        // A rejected research call is retried as a plain translation without the tool.
        return Research;
    }

    /// <inheritdoc />
    protected override Result<string> ParseResponse(string json)
    {
        try
        {
            using var document = JsonDocument.Parse(json);
            var root = document.RootElement;

            // A prompt-level block comes with no candidates, so it must be checked first or it
            // would be reported as an unexpected response.
            if (Child(root, "promptFeedback", "blockReason") is { ValueKind: JsonValueKind.String })
            {
                return Result.Failure<string>(TranslationErrors.ProviderRefused);
            }

            if (Child(root, "candidates") is not { ValueKind: JsonValueKind.Array } candidates || candidates.GetArrayLength() == 0)
            {
                return Result.Failure<string>(TranslationErrors.UnexpectedResponse);
            }

            // A candidate the model refused to produce carries the refusal but no content.
            if (Child(candidates[0], "content", "parts") is not { ValueKind: JsonValueKind.Array } parts)
            {
                // If the first candidate has no parts, the call fails as refused; later candidates
                // are never looked at.
                return Result.Failure<string>(TranslationErrors.ProviderRefused);
            }

            // A thinking model may return its own reasoning as a part, flagged `thought`; that is
            // not the translation and must not be joined onto it.
            var translated = new StringBuilder();
            foreach (var part in parts.EnumerateArray())
            {
                // Parts that are not text, such as tool or search metadata, are skipped without
                // failing the call.
                if (part.ValueKind == JsonValueKind.Object
                    && part.TryGetProperty("text", out var text)
                    && text.ValueKind == JsonValueKind.String)
                {
                    if (part.TryGetProperty("thought", out var thought) && thought.ValueKind == JsonValueKind.True)
                    {
                        continue;
                    }

                    translated.Append(text.GetString());
                }
            }

            // A reply made only of thought parts or empty text counts as unexpected, not as an
            // empty translation.
            return translated.Length == 0
                ? Result.Failure<string>(TranslationErrors.UnexpectedResponse)
                : Result.Success(translated.ToString());
        }
        catch (JsonException)
        {
            return Result.Failure<string>(TranslationErrors.UnexpectedResponse);
        }
    }
}
