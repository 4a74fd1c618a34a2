/*
 * Sends a translation request to an OpenAI-compatible responses endpoint and turns the JSON reply
 * into a translated string or a typed failure, through the request, retry and parse hooks of its
 * base class. The constructors settle the key, model and base URL once. The `_sendTemperature`
 * flag is the only state that changes: it is shared by every request this instance builds, and
 * once cleared it stays cleared. Parsing tries three reply shapes in turn: message parts under
 * `output`, then a top-level `output_text`, then a chat-completions `choices` array.
 */
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using GalteNo.Common.Results;

namespace GalteNo.TranslationAgent.Translation;

public sealed class GapGptTranslationProvider : LlmTranslationProviderBase
{
    // OpenAI-compatible provider with the same request and response wire shapes as OpenAI.
    public const string DefaultModel = "gapgpt-qwen-3.6";
    public const string DefaultBaseUrl = "https://api.gapgpt.app/v1";
    private readonly string _apiKey;
    private readonly string _model;
    private readonly string _baseUrl;

    /// <summary>
    /// Creates its own client with a 40-second timeout and passes `ownsClient: true` to the base.
    /// </summary>
    public GapGptTranslationProvider(string apiKey, string? model = null, string? baseUrl = null)
        : this(apiKey, model, baseUrl, new HttpClient { Timeout = TimeSpan.FromSeconds(40) }, ownsClient: true)
    {
    }

    /// <summary>
    /// Volatile so that a clear made while handling one reply is seen by requests built on other
    /// threads. It only ever goes from true to false.
    /// </summary>
    private volatile bool _sendTemperature = true;

    public GapGptTranslationProvider(string apiKey, string? model, string? baseUrl, HttpClient client, bool ownsClient = false) : base(client, ownsClient)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(apiKey);
        _apiKey = apiKey.Trim();
        _model = string.IsNullOrWhiteSpace(model) ? DefaultModel : model.Trim();
        // The trailing slash is trimmed so that appending "/responses" gives no double slash: a
        // base ending in "/v1/" becomes ".../v1/responses".
        _baseUrl = (string.IsNullOrWhiteSpace(baseUrl) ? DefaultBaseUrl : baseUrl.Trim()).TrimEnd('/');
    }

    public override string ProviderId => "gapgpt";

    protected override HttpRequestMessage BuildRequest(string sourceText, string instruction, int attempt)
    {
        var body = new Dictionary<string, object?>
        {
            ["model"] = _model,
            ["instructions"] = instruction,
            ["input"] = sourceText,
            ["store"] = false,
        };
        if (_sendTemperature) body["temperature"] = 0;
        return new HttpRequestMessage(HttpMethod.Post, _baseUrl + "/responses")
        {
            Content = new StringContent(JsonSerializer.Serialize(body), Encoding.UTF8, "application/json"),
            Headers = { Authorization = new AuthenticationHeaderValue("Bearer", _apiKey) },
        };
    }

    protected override bool ShouldRetryAfterBadRequest(string responseBody)
    {
        // Some models accept only the default temperature; drop it once and retry.
        if (!_sendTemperature || responseBody.IndexOf("temperature", StringComparison.OrdinalIgnoreCase) < 0) return false;
        // The flag is cleared before returning true, so the retried request omits temperature. A
        // second temperature-related 400 then returns false and cannot loop.
        _sendTemperature = false;
        return true;
    }

    protected override Result<string> ParseResponse(string json)
    {
        try
        {
            using var document = JsonDocument.Parse(json);
            var root = document.RootElement;
            // A root `error` object wins over any output that is also present.
            if (Child(root, "error") is { ValueKind: JsonValueKind.Object })
                return Result.Failure<string>(TranslationErrors.ProviderRefused);
            if (Child(root, "output") is { ValueKind: JsonValueKind.Array } output)
            {
                var combined = new StringBuilder();
                foreach (var item in output.EnumerateArray())
                {
                    // Items that are not `message` objects with a `content` array are skipped. So
                    // are parts that are not `output_text` strings.
                    if (item.ValueKind != JsonValueKind.Object || !item.TryGetProperty("type", out var kind) ||
                        kind.GetString() != "message" || Child(item, "content") is not { ValueKind: JsonValueKind.Array } content) continue;
                    foreach (var part in content.EnumerateArray())
                    {
                        if (part.ValueKind == JsonValueKind.Object && part.TryGetProperty("type", out var partKind) &&
                            partKind.GetString() == "output_text" && part.TryGetProperty("text", out var text) &&
                            text.ValueKind == JsonValueKind.String)
                            combined.Append(text.GetString());
                    }
                }
                // Parts are joined with no separator: "Hel" and "lo" give "Hello". Empty text
                // falls through to the other shapes.
                if (combined.Length > 0) return Result.Success(combined.ToString());
            }
            if (Child(root, "output_text") is { ValueKind: JsonValueKind.String } outputText &&
                !string.IsNullOrEmpty(outputText.GetString()))
                return Result.Success(outputText.GetString()!);
            // Only the first choice's `message.content` is read.
            if (Child(root, "choices") is { ValueKind: JsonValueKind.Array } choices && choices.GetArrayLength() > 0 &&
                Child(choices[0], "message", "content") is { ValueKind: JsonValueKind.String } messageContent &&
                !string.IsNullOrEmpty(messageContent.GetString()))
                return Result.Success(messageContent.GetString()!);
            // An `output` array that yields no text is treated as a refusal. A reply with none of
            // the shapes is unexpected.
            return Child(root, "output") is { ValueKind: JsonValueKind.Array } ? Result.Failure<string>(TranslationErrors.ProviderRefused) : Result.Failure<string>(TranslationErrors.UnexpectedResponse);
        }
        catch (JsonException) { return Result.Failure<string>(TranslationErrors.UnexpectedResponse); }
    }
}
