/*
 * Translates text with one GET to Google's public web endpoint and returns every outcome as a
 * Result rather than throwing. HTTP errors, unreadable JSON, timeouts and network failures each
 * map to a TranslationErrors value. A translation succeeds only when at least one segment yields
 * text, and usage is recorded only then.
 */
using System.Text;
using System.Text.Json;
using GalteNo.Common.Results;
using GalteNo.Domain.Translation;

namespace GalteNo.TranslationAgent.Translation;

/// <summary>
/// The keyless provider the factory gives by default: Google's public web translation endpoint.
/// It takes no key, model or base URL.
/// </summary>
public sealed class GoogleFreeTranslationProvider : ITranslationProvider, IDisposable
{
    private const string Endpoint = "https://translate.googleapis.com/translate_a/single";

    /// <summary>
    /// When this limit runs out, the client throws an OperationCanceledException while the caller's
    /// token is still uncancelled, and the filtered catch below turns that into Timeout.
    /// </summary>
    private readonly HttpClient _client = new() { Timeout = TimeSpan.FromSeconds(15) };

    public string ProviderId => TranslationProviders.GoogleFreeId;

    public async Task<Result<string>> TranslateAsync(string sourceText, string fromLanguage, string toLanguage, CancellationToken cancellationToken = default)
    {
        // Each value is escaped so that text containing spaces, & or = stays a single query
        // parameter.
        var url = $"{Endpoint}?client=gtx&dt=t&sl={Uri.EscapeDataString(fromLanguage)}&tl={Uri.EscapeDataString(toLanguage)}&q={Uri.EscapeDataString(sourceText)}";
        try
        {
            using var response = await _client.GetAsync(url, cancellationToken).ConfigureAwait(false);
            if (!response.IsSuccessStatusCode)
            {
                // HTTP 429 becomes RateLimited, and any other failing status becomes
                // ServiceFailed.
                return Result.Failure<string>((int)response.StatusCode == 429 ? TranslationErrors.RateLimited : TranslationErrors.ServiceFailed);
            }

            var json = await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false);
            using var document = JsonDocument.Parse(json);
            // The reply is [[["translated", "source", ...], ...], ...]: one segment per sentence.
            var root = document.RootElement;
            if (root.ValueKind != JsonValueKind.Array || root.GetArrayLength() == 0 || root[0].ValueKind != JsonValueKind.Array)
            {
                return Result.Failure<string>(TranslationErrors.UnexpectedResponse);
            }

            var translated = new StringBuilder();
            // Segments that are not arrays, or whose first item is not a string, are skipped. For
            // example, [[["Hallo ","Hello "],["Welt","World"]]] yields "Hallo Welt".
            foreach (var segment in root[0].EnumerateArray())
            {
                if (segment.ValueKind == JsonValueKind.Array && segment.GetArrayLength() > 0 && segment[0].ValueKind == JsonValueKind.String)
                {
                    translated.Append(segment[0].GetString());
                }
            }

            // A reply with no usable segment counts as unreadable rather than as an empty
            // translation.
            if (translated.Length == 0)
            {
                return Result.Failure<string>(TranslationErrors.UnexpectedResponse);
            }

            // Null goes where the language-model providers pass a token count read from the reply.
            UsageMeter.Record(ProviderId, sourceText.Length, null, sourceText.Length);
            return Result.Success(translated.ToString());
        }
        catch (JsonException)
        {
            return Result.Failure<string>(TranslationErrors.UnexpectedResponse);
        }
        catch (OperationCanceledException) when (!cancellationToken.IsCancellationRequested)
        {
            // This is reached only for the client's own timeout, because a cancellation requested
            // by the caller does not match the filter and propagates.
            return Result.Failure<string>(TranslationErrors.Timeout);
        }
        catch (HttpRequestException)
        {
            return Result.Failure<string>(TranslationErrors.NetworkFailed);
        }
    }

    public void Dispose() => _client.Dispose();
}
