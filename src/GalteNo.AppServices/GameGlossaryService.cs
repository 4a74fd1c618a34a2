/*
 * Keeps each content's glossary in step with the glossary repository and the translation cache.
 * User saves, imports and folds write to the repository first, then delete cached lines that
 * contain an affected term so those lines are translated again. Warm-up reads stored entries and
 * sends them to the agent in batches. In the other direction, every batch the agent flushes is
 * chained onto one task, so merges into the repository run one after another. The constructor
 * subscribes to the agent's flush event and Dispose unsubscribes.
 */
using Microsoft.Extensions.Logging;
using GalteNo.Common.Results;
using GalteNo.Domain.Translation;
using GalteNo.Installation.Translation;
using GalteNo.Storage;
using GalteNo.TranslationIpc;

namespace GalteNo.AppServices;

public sealed class GameGlossaryService : IGameGlossaryService, IDisposable
{
    /// <summary>
    /// Upper bound on entries sent to the agent during warm-up; with chunks of 300 this is at most
    /// 10 batches.
    /// </summary>
    private const int WarmUpLimit = 3000;

    private readonly ITranslationAgentController _agent;
    private readonly IGameGlossaryRepository _glossary;
    private readonly ITranslationCacheRepository _cache;
    private readonly ILogger<GameGlossaryService> _logger;
    /// <summary>
    /// Guards _persistTail so that two flush events raised at once cannot both read the same tail
    /// and run their merges side by side.
    /// </summary>
    private readonly object _gate = new();
    /// <summary>
    /// Tail of the chain of persist tasks; each flushed batch is appended, so merges run in arrival
    /// order.
    /// </summary>
    private Task _persistTail = Task.CompletedTask;

    public GameGlossaryService(ITranslationAgentController agent, IGameGlossaryRepository glossary, ITranslationCacheRepository cache, ILogger<GameGlossaryService> logger)
    {
        _agent = agent;
        _glossary = glossary;
        _cache = cache;
        _logger = logger;
        // The agent holds a reference to this instance through the handler until Dispose removes
        // it.
        _agent.GlossaryFlushed += OnFlushed;
    }

    public Task<IReadOnlyList<GlossaryEntry>> ListAsync(int contentId, CancellationToken cancellationToken = default) =>
        _glossary.ListAsync(contentId, int.MaxValue, cancellationToken);

    public Task<IReadOnlyDictionary<int, int>> CountsAsync(CancellationToken cancellationToken = default) =>
        _glossary.CountsAsync(cancellationToken);

    public async Task<Result> SaveAsync(int contentId, string term, string translation, GlossaryKind kind, CancellationToken cancellationToken = default)
    {
        // The term goes through GlossaryText.Clean while the translation is only trimmed; a null
        // for either becomes empty and then fails the length check.
        string cleanTerm = GlossaryText.Clean(term ?? string.Empty);
        string cleanTranslation = (translation ?? string.Empty).Trim();
        // Limits apply after cleaning, e.g. a term of 61 characters or one spanning two lines is
        // rejected and nothing is stored.
        if (cleanTerm.Length is 0 or > 60 || cleanTerm.Contains('\n', StringComparison.Ordinal))
            return Result.Failure(new Error("Glossary.BadTerm", "عبارت باید بین ۱ تا ۶۰ نویسه و تک\u200Cخطی باشد."));
        if (cleanTranslation.Length is 0 or > 120 || cleanTranslation.Contains('\n', StringComparison.Ordinal))
            return Result.Failure(new Error("Glossary.BadTranslation", "ترجمه باید بین ۱ تا ۱۲۰ نویسه و تک\u200Cخطی باشد."));

        // The glossary is saved before the cache is touched; if this call throws, the exception
        // propagates and the cache is left as it was.
        await _glossary.SaveByUserAsync(contentId, cleanTerm, cleanTranslation, kind, cancellationToken).ConfigureAwait(false);

        // Lines translated while the old mapping was in force must not come back from memory; every
        // line without the term stays cached.
        try
        {
            int removed = await _cache.DeleteContainingAsync(contentId, cleanTerm, cancellationToken).ConfigureAwait(false);
            if (removed > 0)
                _logger.LogInformation("Glossary term saved for content {ContentId}; {Removed} remembered lines will be translated afresh", contentId, removed);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            // A cache failure does not undo the save and the result is still success; cancellation
            // is not caught and propagates even though the term is already stored.
            _logger.LogWarning(ex, "Could not refresh the translation memory after a glossary change for content {ContentId}", contentId);
        }
        return Result.Success();
    }

    public Task ApproveAsync(int contentId, string term, CancellationToken cancellationToken = default) =>
        _glossary.ApproveAsync(contentId, term, cancellationToken);

    public async Task ApproveAllAsync(int contentId, CancellationToken cancellationToken = default)
    {
        IReadOnlyList<GlossaryEntry> entries = await _glossary.ListAsync(contentId, int.MaxValue, cancellationToken).ConfigureAwait(false);
        // Only unreviewed entries are approved, one repository call each, so cancelling partway
        // leaves some of them approved.
        foreach (GlossaryEntry entry in entries.Where(static e => !e.Reviewed))
            await _glossary.ApproveAsync(contentId, entry.Term, cancellationToken).ConfigureAwait(false);
    }

    public async Task<string> ExportAsync(int contentId, string title, CancellationToken cancellationToken = default)
    {
        IReadOnlyList<GlossaryEntry> entries = await _glossary.ListAsync(contentId, int.MaxValue, cancellationToken).ConfigureAwait(false);
        return GlossaryExchange.Serialize(contentId, title, entries);
    }

    public async Task<Result<GlossaryImportOutcome>> ImportFileAsync(int contentId, string json, CancellationToken cancellationToken = default)
    {
        // An unparsable file and a file with no entries get the same failure; the parser's own
        // error detail is discarded.
        if (!GlossaryExchange.TryParse(json, out IReadOnlyList<GlossaryEntry> parsed, out _) || parsed.Count == 0)
            return Result.Failure<GlossaryImportOutcome>(new Error("Glossary.BadFile", "این فایل یک واژه\u200Cنامه\u200Cی معتبر سکانس نیست."));

        IReadOnlyList<GlossaryEntry> before = await _glossary.ListAsync(contentId, int.MaxValue, cancellationToken).ConfigureAwait(false);
        // Snapshot taken before the import so old translations can be compared; ToDictionary
        // throws if two listed entries share a Key.
        Dictionary<string, GlossaryEntry> displaced = before.ToDictionary(static e => e.Key);

        (int added, int updated) = await _glossary.ImportAsync(contentId, parsed, asPlayersOwn: true, cancellationToken).ConfigureAwait(false);

        // An existing term whose imported translation differs makes its remembered lines stale. The
        // lines without it are still right, so only changed entries invalidate.
        foreach (GlossaryEntry entry in parsed.Where(e => displaced.TryGetValue(e.Key, out GlossaryEntry old) && !string.Equals(old.Translation, e.Translation, StringComparison.Ordinal)))
            await InvalidateLinesAsync(contentId, entry.Term, cancellationToken).ConfigureAwait(false);

        return Result.Success(new GlossaryImportOutcome(added, updated));
    }

    public async Task<IReadOnlyList<GlossaryDuplicateGroup>> FindDuplicatesAsync(int contentId, CancellationToken cancellationToken = default)
    {
        IReadOnlyList<GlossaryEntry> entries = await _glossary.ListAsync(contentId, int.MaxValue, cancellationToken).ConfigureAwait(false);
        return GlossaryDuplicates.Find(entries);
    }

    public async Task FoldAsync(int contentId, GlossaryDuplicateGroup group, CancellationToken cancellationToken = default)
    {
        // Merges the other terms into Keep in the repository. Only the folded terms' cached lines
        // are dropped afterwards, not those of Keep.
        await _glossary.FoldAsync(contentId, group.Keep.Term, group.Others.Select(static o => o.Term).ToArray(), cancellationToken).ConfigureAwait(false);

        // Lines remembered with a folded term's old mapping are dropped; lines without it stay.
        foreach (GlossaryEntry other in group.Others)
            await InvalidateLinesAsync(contentId, other.Term, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Shared by import and fold. It logs any failure other than cancellation and swallows it, so
    /// one failed deletion does not stop the caller's loop.
    /// </summary>
    private async Task InvalidateLinesAsync(int contentId, string term, CancellationToken cancellationToken)
    {
        try { await _cache.DeleteContainingAsync(contentId, term, cancellationToken).ConfigureAwait(false); }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            _logger.LogWarning(ex, "Could not refresh the translation memory after a glossary change for content {ContentId}", contentId);
        }
    }

    public async Task DeleteAsync(int contentId, string term, CancellationToken cancellationToken = default) =>
        await _glossary.DeleteAsync(contentId, term, cancellationToken).ConfigureAwait(false);

    public Task ClearAsync(int contentId, CancellationToken cancellationToken = default) =>
        _glossary.ClearAsync(contentId, cancellationToken);

    public async Task WarmUpAsync(int contentId, CancellationToken cancellationToken = default)
    {
        // Best-effort: a title translates correctly without its remembered names, so any failure here
        // only costs a cold start. The first refused batch ends the warm-up.
        try
        {
            IReadOnlyList<GlossaryEntry> entries = await _glossary.ListAsync(contentId, WarmUpLimit, cancellationToken).ConfigureAwait(false);
            if (entries.Count == 0) return;

            // Batches of 300, e.g. 750 entries are sent as 300, 300 and 150.
            foreach (GlossaryEntry[] chunk in entries.Chunk(300))
            {
                // Kind crosses the boundary as an int; PersistAsync converts it back.
                var batch = new GlossaryBatch(contentId, chunk.Select(static e => new GlossaryEntryDto(e.Term, e.Translation, (int)e.Kind, e.UserEdited, e.Uses, e.UpdatedUtc, e.Reviewed)).ToArray());
                Result result = await _agent.WarmUpGlossaryAsync(batch, cancellationToken).ConfigureAwait(false);
                // Batches already sent stay with the agent, and later ones are not sent. The
                // completion log below is reached only when every batch succeeds.
                if (result.IsFailure)
                {
                    _logger.LogWarning("Glossary warm-up for content {ContentId} stopped: {Code}", contentId, result.Error.Code);
                    return;
                }
            }
            _logger.LogInformation("Glossary warm-up for content {ContentId}: {Count} entries", contentId, entries.Count);
        }
        catch (OperationCanceledException)
        {
            // Cancellation is rethrown to the caller, unlike other failures, which are only
            // logged.
            throw;
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Glossary warm-up for content {ContentId} failed; continuing without it", contentId);
        }
    }

    private void OnFlushed(object? sender, GlossaryBatch batch)
    {
        lock (_gate)
        {
            // ContinueWith runs whatever the previous task's outcome was. Unwrap makes the tail
            // finish only when the inner PersistAsync finishes, so the next batch waits for the
            // merge itself, not just for its start.
            _persistTail = _persistTail.ContinueWith(_ => PersistAsync(batch), TaskScheduler.Default).Unwrap();
        }
    }

    private async Task PersistAsync(GlossaryBatch batch)
    {
        try
        {
            // A Kind value not defined in GlossaryKind falls back to the default member.
            // UserEdited is set to false because these entries come from the agent.
            var entries = batch.Entries.Select(static e => new GlossaryEntry(
                e.Term,
                e.Translation,
                Enum.IsDefined((GlossaryKind)e.Kind) ? (GlossaryKind)e.Kind : default,
                UserEdited: false,
                Uses: e.Uses,
                UpdatedUtc: e.UpdatedUtc,
                Reviewed: e.Reviewed)).ToList();
            // No cancellation token is passed, so the merge is not cut short.
            await _glossary.MergeFromAgentAsync(batch.ContentId, entries).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            // Catching everything keeps the persist chain from faulting. The failed batch is
            // logged and not retried.
            _logger.LogWarning(ex, "Could not store {Count} glossary entries for content {ContentId}", batch.Entries.Count, batch.ContentId);
        }
    }

    /// <summary>
    /// Only detaches the handler; persist tasks already queued on the chain are not awaited.
    /// </summary>
    public void Dispose() => _agent.GlossaryFlushed -= OnFlushed;
}
