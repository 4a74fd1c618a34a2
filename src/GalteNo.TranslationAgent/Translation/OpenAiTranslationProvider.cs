using System.Net.Http;
using System.Text;
using System.Text.Json;
using GalteNo.Common.Results;

namespace GalteNo.TranslationAgent.Translation;

/// <summary>
/// Translates by calling any endpoint implementing the OpenAI <c>/chat/completions</c> contract.
/// </summary>
/// <remarks>
/// Endpoints that accept the same request shape differ only in the base URL and key, so one
/// class serves them all.
/// </remarks>
public sealed class OpenAiTranslationProvider : LlmTranslationProviderBase
{
    /// <summary>The model used when the caller does not choose one, a small one to keep cost down.</summary>
    public const string DefaultModel = "gpt-4o-mini";

    /// <summary>The hosted endpoint.</summary>
    public const string DefaultBaseUrl = "https://api.openai.com/v1";

    private readonly string _apiKey;
    private readonly string _model;
    private readonly string _baseUrl;

    /// <summary>
    /// Creates a provider against the hosted endpoint.
    /// </summary>
    public OpenAiTranslationProvider(string apiKey, string? model = null, string? baseUrl = null)
        : this(apiKey, model, baseUrl, new HttpClient { Timeout = TimeSpan.FromSeconds(30) }, ownsClient: true)
    {
    }

    /// <summary>
    /// Creates a provider, optionally building on a supplied <see cref="HttpClient"/>.
    /// </summary>
    /// <param name="baseUrl">The endpoint root, for example "http://localhost:11434/v1" for Ollama.</param>
    /// <param name="ownsClient">True when this provider created the client and must dispose it.</param>
    public OpenAiTranslationProvider(string apiKey, string? model, string? baseUrl, HttpClient client, bool ownsClient = false)
        : base(client, ownsClient)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(apiKey);
        _apiKey = apiKey.Trim();
        _model = string.IsNullOrWhiteSpace(model) ? DefaultModel : model.Trim();
        // A local server URL such as the Ollama example works as long as it ends at the version
        // root; "/chat/completions" is added to it.
        _baseUrl = (string.IsNullOrWhiteSpace(baseUrl) ? DefaultBaseUrl : baseUrl.Trim()).TrimEnd('/');
    }

    /// <inheritdoc />
    public override string ProviderId => "openai";

    /// <inheritdoc />
    protected override HttpRequestMessage BuildRequest(string sourceText, string instruction, int attempt)
    {
        var body = new Dictionary<string, object?>
        {
            ["model"] = _model,
            ["messages"] = new[]
            {
                new { role = "system", content = instruction },
                new { role = "user", content = sourceText },
            },
        };

        // Sampling temperature is omitted once a bad request has shown that this model does not
        // accept it; some models reject `temperature: 0`.
        if (_sendTemperature)
        {
            // An integer zero is sent; models that accept temperature read it as the most
            // deterministic setting.
            body["temperature"] = 0;
        }

        var json = JsonSerializer.Serialize(body);
        return new HttpRequestMessage(HttpMethod.Post, _baseUrl + "/chat/completions")
        {
            Content = new StringContent(json, Encoding.UTF8, "application/json"),
            Headers = { Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", _apiKey) },
        };
    }

    // Remembered across calls rather than decided per attempt: the model is fixed for the
    // provider's lifetime and rejecting temperature is a property of the model, so once rejected
    // it is not sent again.
    private volatile bool _sendTemperature = true;

    /// <inheritdoc />
    protected override bool ShouldRetryAfterBadRequest(string responseBody)
    {
        // Retries at most once for temperature: after the flag is cleared, any later bad request
        // is returned as a failure. The error text is matched loosely, so any rejection that
        // mentions "temperature" counts.
        if (!_sendTemperature || responseBody.IndexOf("temperature", StringComparison.OrdinalIgnoreCase) < 0)
        {
            return false;
        }

        // The flag is volatile so concurrent calls see the change and stop sending temperature
        // without taking a lock.
        _sendTemperature = false;
        return true;
    }

    /// <inheritdoc />
    protected override Result<string> ParseResponse(string json)
    {
        try
        {
            using var document = JsonDocument.Parse(json);

            // Only the first choice is read; any others are ignored.
            if (Child(document.RootElement, "choices") is not { ValueKind: JsonValueKind.Array } choices || choices.GetArrayLength() == 0)
            {
                return Result.Failure<string>(TranslationErrors.UnexpectedResponse);
            }

            // A message without string content, as when the model refuses, is treated as a
            // refusal rather than as a translation.
            if (Child(choices[0], "message", "content") is not { ValueKind: JsonValueKind.String } content)
            {
                return Result.Failure<string>(TranslationErrors.ProviderRefused);
            }

            var value = content.GetString();
            // An empty string is treated as unexpected, not refused, because the content field was
            // there but held nothing.
            return string.IsNullOrEmpty(value) ? Result.Failure<string>(TranslationErrors.UnexpectedResponse) : Result.Success(value);
        }
        catch (JsonException)
        {
            return Result.Failure<string>(TranslationErrors.UnexpectedResponse);
        }
    }
}
