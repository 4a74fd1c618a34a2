using System.Text.Json;
using GalteNo.TranslationIpc;

namespace GalteNo.TranslationAgent.Translation;

/// <summary>
/// Process-wide token accounting: providers add per successful HTTP exchange;
/// the agent's <see cref="UsageReporter"/> drains it every 30s. The number is
/// the provider's reported total_tokens; where a provider reports none, a
/// chars/4 estimate. Totals are per provider.
/// </summary>
internal static class UsageMeter
{
    private static readonly object Gate = new();
    private static Dictionary<string, (int Requests, long Tokens, long Chars)> _counts = new();

    /// <summary>Accounts one live translation request against the active provider.</summary>
    public static void Record(string providerId, int sourceChars, long? tokens, int estimateChars)
    {
        // Reported tokens are the truth; the chars/4 estimate
        // (1 token ≈ 4 characters) stands in only when none were reported.
        var count = tokens is > 0 ? tokens.Value : Math.Max(1, estimateChars / 4);
        lock (Gate)
        {
            // A missing provider leaves existing as the default tuple (0, 0, 0), so the first
            // record starts from zero.
            _counts.TryGetValue(providerId, out var existing);
            _counts[providerId] = (existing.Requests + 1, existing.Tokens + count, existing.Chars + sourceChars);
        }
    }

    /// <summary>Drains the accumulated usage (one tick's report).</summary>
    public static IReadOnlyList<ProviderUsageDto> Take()
    {
        lock (Gate)
        {
            if (_counts.Count == 0)
            {
                return Array.Empty<ProviderUsageDto>();
            }
            var drained = _counts.Select(p => new ProviderUsageDto(p.Key, p.Value.Requests, p.Value.Tokens, p.Value.Chars)).ToList();
            // Swapping in a new dictionary rather than clearing keeps the drained snapshot
            // independent of later records; any Record after this lock starts a fresh tick.
            _counts = new();
            return drained;
        }
    }

    /// <summary>Puts back counts whose delivery failed.</summary>
    public static void Restore(IReadOnlyList<ProviderUsageDto> usage)
    {
        lock (Gate)
        {
            foreach (var u in usage)
            {
                // Restored counts are added to whatever was recorded during the failed send, so
                // nothing recorded meanwhile is overwritten.
                _counts.TryGetValue(u.Provider, out var existing);
                _counts[u.Provider] = (existing.Requests + u.Requests, existing.Tokens + u.Tokens, existing.Chars + u.Characters);
            }
        }
    }

    /// <summary>
    /// total_tokens from a provider response, wherever it hides:
    /// usageMetadata.totalTokenCount, usage.total_tokens, or the sum of
    /// usage.input_tokens/output_tokens/prompt_tokens/completion_tokens.
    /// </summary>
    public static long? TokensIn(string json)
    {
        try
        {
            using var doc = JsonDocument.Parse(json);
            // Arrays and scalars carry no usage; TryGetProperty would throw on them.
            if (doc.RootElement.ValueKind != JsonValueKind.Object)
            {
                return null;
            }
            if (doc.RootElement.TryGetProperty("usageMetadata", out var usageMetadata)
                && usageMetadata.ValueKind == JsonValueKind.Object
                && usageMetadata.TryGetProperty("totalTokenCount", out var totalTokenCount)
                && totalTokenCount.TryGetInt64(out var total))
            {
                return total;
            }
            if (doc.RootElement.TryGetProperty("usage", out var usage) && usage.ValueKind == JsonValueKind.Object)
            {
                // A reported total wins over the per-part sum below, so input and output are never
                // counted twice.
                if (usage.TryGetProperty("total_tokens", out var totalTokens) && totalTokens.TryGetInt64(out var groq))
                {
                    return groq;
                }
                // The sum adds every part present: input 100 plus output 50 gives 150; with none
                // of the four present the result is null.
                long sum = 0;
                var any = false;
                foreach (var name in new[] { "input_tokens", "output_tokens", "prompt_tokens", "completion_tokens" })
                {
                    if (usage.TryGetProperty(name, out var element) && element.TryGetInt64(out var value))
                    {
                        sum += value;
                        any = true;
                    }
                }
                // A usage object without any recognised count yields null, letting the caller fall
                // back to the estimate.
                return any ? sum : null;
            }
        }
        catch (JsonException)
        {
            // Not JSON: nothing to account (the estimate stands in).
        }
        return null;
    }
}

/// <summary>
/// Ships the accumulated usage every 30s. A failed delivery only delays the
/// numbers: the drained counts are put back and ride the next tick.
/// </summary>
internal sealed class UsageReporter : IAsyncDisposable
{
    private static readonly TimeSpan Period = TimeSpan.FromSeconds(30);

    private readonly Func<IReadOnlyList<ProviderUsageDto>, CancellationToken, Task<bool>> _send;
    private readonly CancellationTokenSource _stop = new();
    private Task? _loop;

    public UsageReporter(Func<IReadOnlyList<ProviderUsageDto>, CancellationToken, Task<bool>> send) => _send = send;

    /// <summary>
    /// Repeated Start calls reuse the first loop; only one timer ever runs.
    /// </summary>
    public void Start() => _loop ??= Task.Run(RunAsync);

    private async Task RunAsync()
    {
        try
        {
            using var timer = new PeriodicTimer(Period);
            // Cancellation of the stop token surfaces as OperationCanceledException here and ends
            // the loop.
            while (await timer.WaitForNextTickAsync(_stop.Token).ConfigureAwait(false))
            {
                await FlushAsync(_stop.Token).ConfigureAwait(false);
            }
        }
        catch (OperationCanceledException)
        {
            // Disposed.
        }
    }

    /// <summary>Sends whatever accumulated since the last delivery.</summary>
    public async Task FlushAsync(CancellationToken cancellationToken = default)
    {
        // Take empties the meter before sending, so records arriving during the send land in the
        // next tick.
        var usage = UsageMeter.Take();
        if (usage.Count == 0)
        {
            return;
        }
        var delivered = false;
        try
        {
            delivered = await _send(usage, cancellationToken).ConfigureAwait(false);
        }
        catch (Exception)
        {
            delivered = false;
        }
        if (!delivered)
        {
            UsageMeter.Restore(usage);
        }
    }

    public async ValueTask DisposeAsync()
    {
        // The loop is stopped before the final flush so the two cannot send the same drained
        // counts concurrently.
        await _stop.CancelAsync().ConfigureAwait(false);
        if (_loop is not null)
        {
            try
            {
                await _loop.ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
            }
        }
        // One last push so nothing accumulated dies with the agent.
        await FlushAsync().ConfigureAwait(false);
        _stop.Dispose();
    }
}
