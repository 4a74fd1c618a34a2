/*
 * Wraps an inner translation provider with an `ITranslationCacheStore` keyed by content id,
 * language pair, provider id and source text. Both the single and the batch path answer from the
 * cache first, call the inner provider only for misses, and store only successful results, so
 * failures are retried on the next request. Batch misses are deduplicated by ordinal text equality
 * and sent either through the inner provider's batch interface or as parallel single calls. The
 * inner provider can be replaced at runtime, and each call reads it once.
 */
namespace GalteNo.TranslationAgent.Translation;

using GalteNo.Common.Results;

/// <summary>
/// A per-process (agent) caching decorator: consults and populates the
/// <see cref="ITranslationCacheStore"/> around the inner provider, and deduplicates identical
/// texts within a batch before delegating.
/// </summary>
public sealed class CachingTranslationProvider : ITranslationProvider, ITranslationBatchProvider, IDisposable
{
    /// <summary>
    /// Volatile so that calls starting after `SwitchInner` see the new provider; each call copies
    /// it into a local and keeps using that copy.
    /// </summary>
    private volatile ITranslationProvider _inner;
    private readonly ITranslationCacheStore _cache;
    private readonly int _contentId;
    private readonly bool _ownsInner;

    public CachingTranslationProvider(ITranslationProvider inner, ITranslationCacheStore cache, int contentId, bool ownsInner = false)
    {
        ArgumentNullException.ThrowIfNull(inner);
        ArgumentNullException.ThrowIfNull(cache);
        _inner = inner;
        _cache = cache;
        _contentId = contentId;
        _ownsInner = ownsInner;
    }

    public string ProviderId => _inner.ProviderId;

    public void SetStyleBrief(string brief)
    {
        if (_inner is IStyleAwareProvider aware)
            aware.SetStyleBrief(brief);
    }

    public void SwitchInner(ITranslationProvider next)
    {
        ArgumentNullException.ThrowIfNull(next);
        // The exchange hands back exactly the provider that was replaced, even if two switches
        // race.
        var old = Interlocked.Exchange(ref _inner, next);
        // The old engine may still be serving an in-flight request, so dispose after a grace period.
        if (_ownsInner && old is IDisposable disposable)
            _ = Task.Delay(TimeSpan.FromSeconds(30)).ContinueWith(_ => disposable.Dispose(), TaskScheduler.Default);
    }

    public ITranslationCacheStore Cache => _cache;

    public async Task<Result<string>> TranslateAsync(string sourceText, string fromLanguage, string toLanguage, CancellationToken cancellationToken = default)
    {
        // Blank input never reaches the cache or the provider.
        if (string.IsNullOrWhiteSpace(sourceText))
            return Result.Success(string.Empty);

        // Taking one snapshot keeps the key's `ProviderId` matched to the engine that actually
        // translates, even if `SwitchInner` runs during the await.
        var inner = _inner;
        var key = TranslationCacheKey.For(_contentId, fromLanguage, toLanguage, inner.ProviderId, sourceText);
        if (_cache.TryGet(key, out var cached))
            return Result.Success(cached);

        var result = await inner.TranslateAsync(sourceText, fromLanguage, toLanguage, cancellationToken).ConfigureAwait(false);
        // A failed result is returned but not stored, so the next call for this text asks the
        // provider again.
        if (result.IsSuccess)
            _cache.Set(key, result.Value, sourceText);
        return result;
    }

    public async Task<IReadOnlyList<Result<string>>> TranslateBatchAsync(IReadOnlyList<string> texts, string fromLanguage, string toLanguage, CancellationToken cancellationToken = default)
    {
        var inner = _inner;
        var results = new Result<string>[texts.Count];
        // Holds the positions in `texts` that neither the blank check nor the cache could answer.
        var missing = new List<int>();
        for (var i = 0; i < texts.Count; i++)
        {
            if (string.IsNullOrWhiteSpace(texts[i]))
            {
                results[i] = Result.Success(string.Empty);
                continue;
            }
            var key = TranslationCacheKey.For(_contentId, fromLanguage, toLanguage, inner.ProviderId, texts[i]);
            if (_cache.TryGet(key, out var cached))
            {
                results[i] = Result.Success(cached);
                continue;
            }
            missing.Add(i);
        }
        if (missing.Count == 0)
            return results;

        // Dedup identical texts inside the batch (captions repeat), delegate once per distinct.
        var distinct = missing.Select(i => texts[i]).Distinct(StringComparer.Ordinal).ToList();
        // The results are read by position, so `fetched[i]` is taken as the answer for
        // `distinct[i]`. Example: texts ["a","b","a"] that all miss give missing [0,1,2] and
        // distinct ["a","b"]. Two results come back, and positions 0 and 2 both get the result for
        // "a".
        var fetched = inner is ITranslationBatchProvider batch
            ? await batch.TranslateBatchAsync(distinct, fromLanguage, toLanguage, cancellationToken).ConfigureAwait(false)
            : await Task.WhenAll(distinct.Select(t => inner.TranslateAsync(t, fromLanguage, toLanguage, cancellationToken))).ConfigureAwait(false);

        var byText = new Dictionary<string, Result<string>>(StringComparer.Ordinal);
        for (var i = 0; i < distinct.Count; i++)
        {
            byText[distinct[i]] = fetched[i];
            if (fetched[i].IsSuccess)
                _cache.Set(TranslationCacheKey.For(_contentId, fromLanguage, toLanguage, inner.ProviderId, distinct[i]),
                    fetched[i].Value, distinct[i]);
        }
        // Every missing text was put into `distinct`, so each lookup here finds its entry.
        foreach (var i in missing)
            results[i] = byText[texts[i]];
        return results;
    }

    public void Dispose()
    {
        // Only the current inner provider is disposed here; providers replaced earlier are left to
        // the delayed disposal in `SwitchInner`.
        if (_ownsInner)
            (_inner as IDisposable)?.Dispose();
    }
}
