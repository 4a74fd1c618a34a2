using System.Net;
using System.Text;
using System.Text.Json;
using GalteNo.Common.Results;
using GalteNo.Domain.Translation;

namespace GalteNo.TranslationAgent.Translation;

/// <summary>
/// The request loop the language-model providers share: it builds the instruction (the
/// translation prompt, the style brief and any glossary), sends the provider's own request,
/// retries once on the bad requests the provider names or on a timed-out attempt, and records
/// the usage of every answered request.
/// </summary>
/// <remarks>
/// Subclasses build the request and parse the reply; nothing else about the wire format lives
/// here.
/// </remarks>
public abstract class LlmTranslationProviderBase : ITranslationProvider, IStyleAwareProvider, IGlossaryAwareProvider, IDisposable
{
    private readonly HttpClient _client;
    private readonly bool _ownsClient;
    private TimeSpan? _attemptTimeout;
    private volatile string? _styleBrief;

    protected LlmTranslationProviderBase(HttpClient client, bool ownsClient)
    {
        _client = client;
        _ownsClient = ownsClient;
    }

    public abstract string ProviderId { get; }

    /// <summary>
    /// Lets the model look things up while it answers, where the provider offers that.
    /// </summary>
    public bool Research { get; set; }

    /// <summary>
    /// How long one attempt may take. A timed-out first attempt is tried once more.
    /// </summary>
    public void SetAttemptTimeout(TimeSpan timeout)
    {
        _attemptTimeout = timeout;
        if (_ownsClient && _client.Timeout < timeout)
        {
            // The client's own limit would otherwise end the attempt first.
            _client.Timeout = System.Threading.Timeout.InfiniteTimeSpan;
        }
    }

    /// <summary>A blank brief clears it.</summary>
    public void SetStyleBrief(string brief) => _styleBrief = string.IsNullOrWhiteSpace(brief) ? null : brief.Trim();

    protected abstract HttpRequestMessage BuildRequest(string sourceText, string instruction, int attempt);

    /// <summary>Whether an HTTP 400 with this body is worth one more attempt.</summary>
    protected virtual bool ShouldRetryAfterBadRequest(string responseBody) => false;

    protected abstract Result<string> ParseResponse(string json);

    /// <summary>The element at the path of property names, or null where any step is missing.</summary>
    protected static JsonElement? Child(JsonElement element, params string[] path)
    {
        var current = element;
        foreach (var name in path)
        {
            if (current.ValueKind != JsonValueKind.Object || !current.TryGetProperty(name, out current))
            {
                return null;
            }
        }

        return current;
    }

    public Task<Result<string>> TranslateAsync(string sourceText, string fromLanguage, string toLanguage, CancellationToken cancellationToken = default)
        => SendAsync(sourceText, Instruction(fromLanguage, toLanguage, []), cancellationToken);

    public Task<Result<string>> TranslateWithGlossaryAsync(
        string sourceText,
        string fromLanguage,
        string toLanguage,
        IReadOnlyList<(string SourceTerm, string TargetTerm)> glossary,
        CancellationToken cancellationToken = default)
        => SendAsync(sourceText, Instruction(fromLanguage, toLanguage, glossary), cancellationToken);

    public Task<Result<string>> TranslateTermAsync(string term, GlossaryKind kind, string fromLanguage, string toLanguage, CancellationToken cancellationToken = default)
        => SendAsync(term, Instruction(fromLanguage, toLanguage, []) +
            $"\nThe text is a single {(kind == GlossaryKind.Name ? "name" : "game term")}: answer with its translation alone.", cancellationToken);

    /// <summary>One free-form question with its own system text, outside translation.</summary>
    public Task<Result<string>> PromptAsync(string question, string system, CancellationToken cancellationToken = default)
        => SendAsync(question, system, cancellationToken);

    private string Instruction(string fromLanguage, string toLanguage, IReadOnlyList<(string SourceTerm, string TargetTerm)> glossary)
    {
        var instruction = new StringBuilder()
            .Append("You translate text read from a video game's screen from ").Append(fromLanguage)
            .Append(" into ").Append(toLanguage).Append(". Reply with the translation only, with no notes or quotes. ")
            .Append("Keep placeholders such as {0} exactly as they are.");
        if (_styleBrief is { } brief)
        {
            instruction.Append("\nStyle: ").Append(brief);
        }

        if (glossary.Count > 0)
        {
            instruction.Append("\nAlways translate these terms this way:");
            foreach (var (source, target) in glossary)
            {
                instruction.Append("\n").Append(source).Append(" = ").Append(target);
            }
        }

        return instruction.ToString();
    }

    private async Task<Result<string>> SendAsync(string sourceText, string instruction, CancellationToken cancellationToken)
    {
        for (var attempt = 0; ; attempt++)
        {
            using var attemptCancellation = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
            if (_attemptTimeout is { } timeout)
            {
                attemptCancellation.CancelAfter(timeout);
            }

            try
            {
                using var request = BuildRequest(sourceText, instruction, attempt);
                using var response = await _client.SendAsync(request, attemptCancellation.Token).ConfigureAwait(false);
                var body = await response.Content.ReadAsStringAsync(attemptCancellation.Token).ConfigureAwait(false);
                if (response.StatusCode == HttpStatusCode.BadRequest && attempt == 0 && ShouldRetryAfterBadRequest(body))
                {
                    continue;
                }

                if (!response.IsSuccessStatusCode)
                {
                    return Result.Failure<string>(response.StatusCode switch
                    {
                        HttpStatusCode.Unauthorized or HttpStatusCode.Forbidden => TranslationErrors.KeyRejected,
                        HttpStatusCode.TooManyRequests => TranslationErrors.RateLimited,
                        _ => TranslationErrors.ServiceFailed,
                    });
                }

                var parsed = ParseResponse(body);
                if (parsed.IsSuccess)
                {
                    UsageMeter.Record(ProviderId, sourceText.Length, UsageMeter.TokensIn(body), instruction.Length + sourceText.Length + parsed.Value.Length);
                }

                return parsed;
            }
            catch (OperationCanceledException) when (!cancellationToken.IsCancellationRequested)
            {
                // The attempt's own time ran out (or the client's): one more try, then give up.
                if (attempt == 0)
                {
                    continue;
                }

                return Result.Failure<string>(TranslationErrors.Timeout);
            }
            catch (HttpRequestException)
            {
                return Result.Failure<string>(TranslationErrors.NetworkFailed);
            }
        }
    }

    public void Dispose()
    {
        if (_ownsClient)
        {
            _client.Dispose();
        }

        GC.SuppressFinalize(this);
    }
}
