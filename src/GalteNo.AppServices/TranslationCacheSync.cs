using System.Diagnostics;
using System.Runtime.Versioning;
using GalteNo.Domain.Translation;
using GalteNo.Installation.Translation;
using GalteNo.Storage;
using GalteNo.TranslationIpc;
using Microsoft.Extensions.Logging;

namespace GalteNo.AppServices;

/// <summary>
/// Moves translations between the local cache and the agent.
/// </summary>
[SupportedOSPlatform("windows")]
internal sealed class TranslationCacheSync : IDisposable
{
    /// <summary>Enough to pre-answer every repeated line, bounded so one huge catalogue cannot blow the agent's memory cap.</summary>
    public const int DefaultWarmUpLimit = 5_000;

    private readonly ITranslationAgentController _agent;
    private readonly ITranslationCacheRepository _cache;
    private readonly ILogger<TranslationCacheSync> _logger;
    private readonly object _gate = new();

    private int _disposed;
    /// <summary>
    /// Tail of the write chain; every flushed batch is appended here under _gate, so awaiting it
    /// covers all batches received so far.
    /// </summary>
    private Task _persistTail = Task.CompletedTask;

    public TranslationCacheSync(
        ITranslationAgentController agent,
        ITranslationCacheRepository cache,
        ILogger<TranslationCacheSync> logger)
    {
        _agent = agent;
        _cache = cache;
        _logger = logger;
        // Subscribed for the object's lifetime; Dispose unsubscribes once, so flushes after
        // disposal are no longer persisted.
        _agent.CacheFlushed += OnCacheFlushed;
    }

    /// <summary>
    /// Loads everything already known for the catalogue into the agent. Call this
    /// after the agent starts and before the game launches, so the first frames
    /// are warm.
    /// </summary>
    public async Task<WarmUpOutcome> WarmUpAsync(
        int contentId,
        string providerId,
        int limit = DefaultWarmUpLimit,
        CancellationToken cancellationToken = default)
    {
        var clock = Stopwatch.StartNew();
        try
        {
            var entries = await _cache
                .GetForContentAsync(contentId, limit, providerId, cancellationToken)
                .ConfigureAwait(false);
            // Taken before any push, so the outcome splits read time from transfer time: with 800
            // ms elapsed here and 1300 ms at the end, TransferMs is 500.
            var readMs = clock.ElapsedMilliseconds;

            if (entries.Count == 0)
            {
                _logger.LogInformation("Cache warm-up for content {ContentId}: nothing stored yet", contentId);
                return new WarmUpOutcome(0, 0, 0, readMs, 0, Completed: true);
            }

            // Split by pair before the size split: a batch has exactly one source and
            // one target language.
            var sent = 0;
            var frames = 0;

            // Grouping by language pair means each batch carries one source and one target
            // language; chunks never mix pairs.
            foreach (var pair in entries.GroupBy(r => (r.SourceLanguage, r.TargetLanguage)))
            {
                // At most 200 entries per frame: 450 rows of one pair go as 200, 200 and 50,
                // giving three frames.
                foreach (var chunk in pair.Chunk(200))
                {
                    var batch = new CacheBatch(
                        ContentId: contentId,
                        SourceLanguage: pair.Key.SourceLanguage,
                        TargetLanguage: pair.Key.TargetLanguage,
                        Entries: [.. chunk.Select(ToDto)]);

                    var pushed = await _agent
                        .WarmUpCacheAsync(batch, cancellationToken)
                        .ConfigureAwait(false);

                    if (pushed.IsFailure)
                    {
                        // The agent keeps what already arrived: a partial warm-up is
                        // still warm, and the rest caches as the game plays.
                        _logger.LogWarning(
                            "Cache warm-up for content {ContentId} stopped after {Sent} entries: {Code}",
                            contentId, sent, pushed.Error.Code);
                        // Sent counts only chunks the agent accepted, so it is less than Requested
                        // here and the failing chunk is not included.
                        return new WarmUpOutcome(
                            entries.Count, sent, frames, readMs, clock.ElapsedMilliseconds - readMs, Completed: false);
                    }

                    sent += chunk.Length;
                    frames++;
                }
            }

            var outcome = new WarmUpOutcome(
                entries.Count, sent, frames, readMs, clock.ElapsedMilliseconds - readMs, Completed: true);

            _logger.LogInformation(
                "Cache warm-up for content {ContentId}: {Sent} entries in {Frames} frames, {TotalMs} ms (read {ReadMs} ms, transfer {TransferMs} ms)",
                contentId, outcome.Sent, outcome.Frames, outcome.ReadMs + outcome.TransferMs, outcome.ReadMs, outcome.TransferMs);

            return outcome;
        }
        catch (OperationCanceledException)
        {
            // Cancellation is rethrown rather than swallowed by the catch-all below, so the caller
            // sees that it asked to stop.
            throw;
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Cache warm-up for content {ContentId} failed; continuing cold", contentId);
            // Better cold than dead: the session still runs, and every line it sees is
            // cached on the way.
            return new WarmUpOutcome(0, 0, 0, clock.ElapsedMilliseconds, 0, Completed: false);
        }
    }

    /// <summary>Waits for every batch received so far to finish writing to the database.</summary>
    /// <remarks>Call before deleting a catalogue, so nothing is written into a row that is gone.</remarks>
    public Task DrainAsync()
    {
        lock (_gate)
        {
            // Returns the task at this moment; batches flushed after the call are chained later
            // and are not awaited by it.
            return _persistTail;
        }
    }

    private void OnCacheFlushed(object? sender, CacheBatch batch)
    {
        // An empty flush writes nothing, so it is not chained and does not delay the tail.
        if (batch.Entries.Count == 0)
        {
            return;
        }

        lock (_gate)
        {
            // Serialize writes so two batches cannot interleave, and so a later
            // statistic overwrites an earlier one rather than racing it.
            _persistTail = _persistTail
                .ContinueWith(_ => PersistAsync(batch), CancellationToken.None,
                    TaskContinuationOptions.None, TaskScheduler.Default)
                .Unwrap();
        }
    }

    private async Task PersistAsync(CacheBatch batch)
    {
        try
        {
            // Usage counts and timestamps flow straight through from the agent.
            var entries = batch.Entries
                .Select(e => new CachedTranslation(
                    ContentId: batch.ContentId,
                    SourceLanguage: batch.SourceLanguage,
                    TargetLanguage: batch.TargetLanguage,
                    TextHash: e.Hash,
                    SourceText: e.Source,
                    Translation: e.Translation,
                    Origin: (TranslationCacheOrigin)e.Origin,
                    CreatedAtUtc: DateTime.SpecifyKind(e.CreatedUtc, DateTimeKind.Utc),
                    UpdatedAtUtc: DateTime.SpecifyKind(e.UpdatedUtc, DateTimeKind.Utc),
                    ProviderId: e.Provider,
                    UsageCount: e.Usage))
                .ToList();

            await _cache.UpsertRangeAsync(entries).ConfigureAwait(false);
            _logger.LogDebug(
                "Persisted {Count} translations for content {ContentId}",
                entries.Count, batch.ContentId);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Could not persist {Count} translations for content {ContentId}",
                batch.Entries.Count, batch.ContentId);
        }
    }

    private static CacheEntryDto ToDto(CachedTranslation c) =>
        new(c.TextHash, c.SourceText, c.Translation, c.ProviderId, c.CreatedAtUtc, c.UpdatedAtUtc, c.UsageCount,
            (int)c.Origin);

    public void Dispose()
    {
        // Makes a second Dispose a no-op, so the handler is removed only once even from concurrent
        // calls.
        if (Interlocked.Exchange(ref _disposed, 1) != 0)
        {
            return;
        }

        _agent.CacheFlushed -= OnCacheFlushed;
    }
}
