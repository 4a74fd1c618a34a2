/*
 * Every 30 seconds a background loop drains the dirty rows of a `GlossaryStore` and sends them to
 * the host through a send callback, in batches of up to 300 tagged with this session's content id.
 * `FlushAsync` can also be called directly, and a semaphore keeps it from overlapping with the
 * loop's own flush. When a send returns false or throws, the rows of that batch are put back in
 * the dirty set. `StopAsync` cancels the loop, waits for it and then flushes once more, while
 * `DisposeAsync` cancels and waits without flushing.
 */
namespace GalteNo.TranslationAgent.Translation;

using GalteNo.Domain.Translation;
using GalteNo.TranslationIpc;

/// <summary>Periodically ships the agent-authored glossary rows to the host, sibling of <see cref="CacheFlusher"/>.</summary>
internal sealed class GlossaryFlusher : IAsyncDisposable
{
    private static readonly TimeSpan Interval = TimeSpan.FromSeconds(30);

    private readonly GlossaryStore _store;
    private readonly int _contentId;
    private readonly Func<GlossaryBatch, CancellationToken, Task<bool>> _send;
    /// <summary>
    /// Serializes flushes so that one call's take and requeue never interleave with another's.
    /// </summary>
    private readonly SemaphoreSlim _gate = new(1, 1);
    private readonly CancellationTokenSource _stop = new();
    private Task? _loop;
    private int _disposed;

    public GlossaryFlusher(GlossaryStore store, int contentId, Func<GlossaryBatch, CancellationToken, Task<bool>> send)
    {
        _store = store;
        _contentId = contentId;
        _send = send;
    }

    public long Flushed { get; private set; }

    public void Start()
    {
        if (_loop == null)
            _loop = Task.Run(RunAsync); // off the response path, same as CacheFlusher
    }

    private async Task RunAsync()
    {
        using var timer = new PeriodicTimer(Interval);
        try
        {
            while (await timer.WaitForNextTickAsync(_stop.Token).ConfigureAwait(false))
            {
                // Only non-cancellation exceptions are swallowed here, so a failed send does not
                // end the loop; cancellation falls through to the outer handler.
                try { await FlushAsync(_stop.Token).ConfigureAwait(false); }
                catch (Exception e) when (e is not OperationCanceledException) { } // rows requeued; tried again next pulse
            }
        }
        catch (OperationCanceledException) { } // stopping
    }

    public async Task<bool> FlushAsync(CancellationToken cancellationToken = default)
    {
        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            while (true)
            {
                // Each take removes its keys from the dirty set, and the loop repeats until a take
                // comes back empty. Example: 650 dirty rows are sent as batches of 300, 300 and
                // 50, and the fourth take returns true.
                var taken = _store.TakeDirty(300);
                if (taken.Count == 0) return true;
                var batch = new GlossaryBatch(_contentId, taken.Select(e => new GlossaryEntryDto(
                    e.Term, e.Translation, (int)e.Kind, e.UserEdited, e.Uses, e.UpdatedUtc, e.Reviewed)).ToList());
                bool ok;
                try { ok = await _send(batch, cancellationToken).ConfigureAwait(false); }
                catch (Exception) { _store.Requeue(taken); throw; }
                // Only this batch is requeued; batches sent earlier in the same call are already
                // counted in `Flushed`.
                if (!ok) { _store.Requeue(taken); return false; }
                Flushed += taken.Count;
            }
        }
        finally { _gate.Release(); }
    }

    /// <summary>Stops the periodic loop and performs a final flush bounded by <paramref name="cancellationToken"/>.</summary>
    public async Task<bool> StopAsync(CancellationToken cancellationToken = default)
    {
        // Cancelling first makes an in-progress tick flush stop, so the final flush below can
        // acquire the gate.
        await _stop.CancelAsync().ConfigureAwait(false);
        if (_loop != null)
            try { await _loop.ConfigureAwait(false); } catch (OperationCanceledException) { }
        return await FlushAsync(cancellationToken).ConfigureAwait(false);
    }

    public async ValueTask DisposeAsync()
    {
        // A second call sees 1 and returns at once, so the token source and the semaphore are
        // disposed only once.
        if (Interlocked.Exchange(ref _disposed, 1) != 0) return;
        await _stop.CancelAsync().ConfigureAwait(false);
        if (_loop != null)
            try { await _loop.ConfigureAwait(false); } catch (OperationCanceledException) { }
        _stop.Dispose();
        _gate.Dispose();
    }
}
