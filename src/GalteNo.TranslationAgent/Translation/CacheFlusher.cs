namespace GalteNo.TranslationAgent.Translation;

using GalteNo.TranslationIpc;

/// <summary>
/// Flushes the dirty entries of the agent's <see cref="InMemoryTranslationCache"/> to the host
/// every pulse (default 60 s). The periodic loop runs on its own timer, and
/// <see cref="FlushAsync"/> can also be called directly for an extra flush.
/// </summary>
/// <remarks>
/// A false return from the send callback means "could not deliver", and the taken entries are
/// restored to the dirty set to ride the next pulse.
/// </remarks>
internal sealed class CacheFlusher : IAsyncDisposable
{
    public static readonly TimeSpan DefaultInterval = TimeSpan.FromSeconds(60);

    private readonly InMemoryTranslationCache _cache;
    private readonly Func<CacheBatch, CancellationToken, Task<bool>> _send;
    private readonly TimeSpan _interval;
    private readonly SemaphoreSlim _flushGate = new(1, 1);
    private readonly CancellationTokenSource _stop = new();
    private Task? _loop;
    private int _disposed;

    public CacheFlusher(
        InMemoryTranslationCache cache,
        Func<CacheBatch, CancellationToken, Task<bool>> send,
        TimeSpan? interval = null)
    {
        ArgumentNullException.ThrowIfNull(cache);
        ArgumentNullException.ThrowIfNull(send);
        _cache = cache;
        _send = send;
        _interval = interval ?? DefaultInterval;
    }

    /// <summary>Entries successfully handed to the host, across all batches.</summary>
    public long Flushed { get; private set; }

    /// <summary>Rounds in which every batch of the taken dirty entries was handed over.</summary>
    public int Flushes { get; private set; }

    public void Start()
    {
        if (_loop != null) return;
        // Yield onto the pool so session start returns without waiting for the first tick.
        _loop = Task.Run(RunAsync);
    }

    private async Task RunAsync()
    {
        using var timer = new PeriodicTimer(_interval);
        try
        {
            // The first flush happens only after one full interval; with the default that is 60 s
            // after Start.
            while (await timer.WaitForNextTickAsync(_stop.Token).ConfigureAwait(false))
            {
                try { await FlushAsync(_stop.Token).ConfigureAwait(false); }
                catch (Exception ex) when (ex is not OperationCanceledException) { } // entries were restored; the next pulse retries
            }
        }
        catch (OperationCanceledException) { } // stopping
    }

    /// <summary>
    /// Sends all dirty entries, batched per scope and bounded per take, looping until the dirty
    /// set is empty or the host refuses a batch. Returns true when everything dirty was handed
    /// over.
    /// </summary>
    public async Task<bool> FlushAsync(CancellationToken cancellationToken = default)
    {
        // The gate serialises the timer loop with direct calls and StopAsync, so two flushes never
        // take from the dirty set at once.
        await _flushGate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            while (true)
            {
                // Each round takes at most 200 dirty entries, so a large backlog goes out over
                // several rounds inside this one call rather than as one oversized send.
                var taken = _cache.TakeDirty(200);
                if (taken.Count == 0) return true;
                // One batch per content, source and target triple, because CacheBatch carries
                // those once and FromDto rebuilds every key from the batch fields.
                foreach (var group in taken.GroupBy(r => (r.Key.ContentId, r.Key.SourceLanguage, r.Key.TargetLanguage)))
                {
                    var (contentId, source, target) = group.Key;
                    List<CacheEntryDto> entries = [];
                    entries.AddRange(group.Select(ToDto));
                    var batch = new CacheBatch(contentId, source, target, entries);
                    bool ok;
                    try
                    {
                        ok = await _send(batch, cancellationToken).ConfigureAwait(false);
                    }
                    catch
                    {
                        // The whole take is restored, not only the unsent groups, so groups
                        // already handed over in this round become dirty again and are sent twice;
                        // only what RestoreUnsent does with them decides whether that is harmless.
                        _cache.RestoreUnsent(taken);
                        throw;
                    }
                    if (!ok)
                    {
                        _cache.RestoreUnsent(taken);
                        // A refusal ends the call at once; the restored entries wait for the next
                        // pulse instead of being retried in a tight loop against a host that just
                        // said no.
                        return false;
                    }
                    Flushed += batch.Entries.Count;
                }
                // Counted only once every group of the take went through; a failed or cancelled
                // round never reaches this line.
                Flushes++;
            }
        }
        finally
        {
            _flushGate.Release();
        }
    }

    /// <summary>
    /// Cancels the periodic loop and performs one last flush. The final send runs under
    /// <paramref name="cancellationToken"/>, the caller's bounded deadline.
    /// </summary>
    public async Task<bool> StopAsync(CancellationToken cancellationToken = default)
    {
        // The loop is cancelled and awaited before the final flush, so the last flush never has to
        // wait on the gate behind a tick that is still sending.
        await _stop.CancelAsync().ConfigureAwait(false);
        if (_loop != null)
        {
            try { await _loop.ConfigureAwait(false); } catch (OperationCanceledException) { }
        }
        return await FlushAsync(cancellationToken).ConfigureAwait(false);
    }

    public static CacheEntryDto ToDto(CacheRecord r) => new(
        r.Key.TextHash, r.Source, r.Translation, r.Key.ProviderId,
        r.CreatedUtc, r.UpdatedUtc, r.Usage, r.Origin);

    /// <summary>
    /// Inverse of ToDto: the content and languages come from the batch and provider and hash from
    /// the entry.
    /// </summary>
    public static CacheRecord FromDto(CacheBatch batch, CacheEntryDto e) => new(
        new TranslationCacheKey(batch.ContentId, batch.SourceLanguage, batch.TargetLanguage, e.Provider, e.Hash),
        e.Source, e.Translation, e.CreatedUtc, e.UpdatedUtc, e.Usage, e.Origin);

    public async ValueTask DisposeAsync()
    {
        // Only the first caller gets past here, so the token source and gate are disposed exactly
        // once.
        if (Interlocked.Exchange(ref _disposed, 1) != 0) return;
        await _stop.CancelAsync().ConfigureAwait(false);
        if (_loop != null)
        {
            try { await _loop.ConfigureAwait(false); } catch (OperationCanceledException) { }
        }
        _stop.Dispose();
        _flushGate.Dispose();
    }
}
