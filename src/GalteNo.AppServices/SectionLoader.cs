namespace GalteNo.AppServices;
 
/// <summary>
/// Tracks the loading state of one section of a page; a newer load replaces any older one still
/// running.
/// </summary>
public sealed class SectionLoader
{
    private readonly object _lock = new();
    private long _generation;
    private CancellationTokenSource? _current;
 
    public SectionState State { get; private set; }
 
    /// <summary>What the last attempt failed with, or null. Do not show it to somebody as it is.</summary>
    public Exception? Error { get; private set; }
 
    public event EventHandler? Changed;
 
    public async Task LoadAsync(Func<CancellationToken, Task<bool>> load)
    {
        ArgumentNullException.ThrowIfNull(load);
 
        var raised = false;
        CancellationTokenSource source;
        long generation;
 
        lock (_lock)
        {
            // The older attempt is cancelled so it stops work, and the generation check below also
            // keeps its answer out if it finishes anyway.
            _current?.Cancel();
            source = new CancellationTokenSource();
            _current = source;
            generation = ++_generation;
 
            // Keeping what is already on the page during a refresh is the point of this class;
            // flashing it away to say "Loading…" would undo it.
            if (State == SectionState.Failed)
                raised = Set(SectionState.Loading);
        }
 
        // Changed is raised outside the lock, so a handler that reads State or starts another load
        // cannot deadlock.
        if (raised)
            Changed?.Invoke(this, EventArgs.Empty);
 
        try
        {
            var any = await load(source.Token).ConfigureAwait(false);
            lock (_lock)
            {
                // A load replaced by a newer one, even one that completed without noticing
                // cancellation, must not overwrite the newer result.
                if (generation != _generation)
                    return;
                raised = Set(any ? SectionState.Ready : SectionState.Empty);
            }
            if (raised)
                Changed?.Invoke(this, EventArgs.Empty);
        }
        catch (OperationCanceledException) when (source.IsCancellationRequested)
        {
            // A newer attempt replaced this one; it is the one whose answer counts.
        }
        catch (Exception error)
        {
            raised = false;
            lock (_lock)
            {
                // Record why it failed, if this is still the latest attempt.
                if (generation == _generation)
                    raised = Set(SectionState.Failed, error);
            }
            if (raised)
                Changed?.Invoke(this, EventArgs.Empty);
        }
    }
 
    private bool Set(SectionState state, Exception? error = null)
    {
        // Error is compared by reference, so failing again with a new exception still counts as a
        // change and is raised.
        var changed = State != state || !ReferenceEquals(Error, error);
        State = state;
        Error = error;
        return changed;
    }
}
