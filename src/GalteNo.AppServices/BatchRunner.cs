namespace GalteNo.AppServices;

/// <summary>
/// A game left out of a batch, with the reason it was skipped.
/// </summary>
/// <param name="ContentId">content ID.</param>
/// <param name="Title">game name.</param>
/// <param name="Reason">human-readable reason the game was skipped (e.g. <c>نصب نشده است.</c>).</param>
public sealed record SkippedItem(int ContentId, string Title, string Reason);

/// <summary>
/// Result of <see cref="BatchRunner.PlanRemoval"/>: the games a batch will act on (<see cref="Run"/>)
/// and the games it skips (<see cref="Skipped"/>), each with a human-readable reason.
/// </summary>
public sealed record BatchPlan(
    IReadOnlyList<(int ContentId, string Title)> Run,
    IReadOnlyList<SkippedItem> Skipped);

/// <summary>
/// One row of a <see cref="BatchRunner.RunAsync{T}"/> result.
/// <paramref name="Message"/> is null for <see cref="BatchOutcomeKind.Cancelled"/>; for
/// <see cref="BatchOutcomeKind.Failed"/> it holds the failing result's own message or, when the action
/// threw, the exception's message.</summary>
public sealed record BatchItemOutcome<T>(T Item, BatchOutcomeKind Kind, string? Message);

/// <summary>
/// Generic batch executor with no knowledge of games, installs, or the UI.
/// </summary>
/// <remarks>
/// Always sequential (one item at a time, never overlapping) and continue-on-failure: one item's exception
/// or a returned <c>{ Success: false }</c> is recorded in its own <see cref="BatchItemOutcome{T}"/> row
/// and the loop moves on to the
/// next item. Cancellation is checked only <b>between</b> items; items not yet started when cancellation
/// is requested are recorded as <see cref="BatchOutcomeKind.Cancelled"/>.
/// </remarks>
public static class BatchRunner
{
    /// <summary>
    /// Partitions a selection of games into the games to actually remove and the games to skip: running
    /// games and games that are not installed are skipped. Duplicate content IDs are collapsed to one
    /// row before partitioning. Pure, no I/O — unit-testable in isolation.
    /// </summary>
    public static BatchPlan PlanRemoval(IEnumerable<GameFacts> selected)
    {
        List<(int ContentId, string Title)> run = new();
        List<SkippedItem> skipped = new();
        // DistinctBy keeps the first occurrence of each ContentId, so both the title and the facts
        // come from that row.
        foreach (GameFacts game in selected.DistinctBy(g => g.ContentId))
        {
            // Running is checked first, so a running game is reported as running even if it is
            // also not installed.
            if (game.IsRunning)
            {
                skipped.Add(new SkippedItem(game.ContentId, game.Title, "در حال اجراست؛ ابتدا بازی را ببندید."));
            }
            else if (!game.IsInstalled)
            {
                skipped.Add(new SkippedItem(game.ContentId, game.Title, "نصب نشده است."));
            }
            else
            {
                run.Add((game.ContentId, game.Title));
            }
        }

        return new BatchPlan(run, skipped);
    }

    public static async Task<IReadOnlyList<BatchItemOutcome<T>>> RunAsync<T>(
        IReadOnlyList<T> items,
        Func<T, CancellationToken, Task<(bool Success, string? Message)>> action,
        IProgress<(int Completed, int Total, T Current)>? progress = null,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(items);
        ArgumentNullException.ThrowIfNull(action);

        // Outcomes line up one-to-one and in order with items, because every branch below adds
        // exactly one row.
        List<BatchItemOutcome<T>> outcomes = new(items.Count);
        for (int i = 0; i < items.Count; i++)
        {
            T item = items[i];
            // Once cancellation is requested, every remaining item is marked Cancelled without
            // calling the action, so the result still has items.Count rows.
            if (cancellationToken.IsCancellationRequested)
            {
                outcomes.Add(new BatchItemOutcome<T>(item, BatchOutcomeKind.Cancelled, null));
                continue;
            }

            // Progress is reported before each item, as the number already completed. For example,
            // with 3 items the reports are (0,3,a), (1,3,b), (2,3,c), followed by the final
            // (3,3,c).
            progress?.Report((i, items.Count, item));
            try
            {
                (bool success, string? message) = await action(item, cancellationToken).ConfigureAwait(false);
                outcomes.Add(new BatchItemOutcome<T>(item, success ? BatchOutcomeKind.Success : BatchOutcomeKind.Failed, message));
            }
            catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
            {
                outcomes.Add(new BatchItemOutcome<T>(item, BatchOutcomeKind.Cancelled, null));
            }
            catch (Exception ex)
            {
                outcomes.Add(new BatchItemOutcome<T>(item, BatchOutcomeKind.Failed, ex.Message));
            }
        }

        // The final full-count report is skipped for an empty list, because there is no last item
        // to report as current.
        if (items.Count > 0)
        {
            progress?.Report((items.Count, items.Count, items[^1]));
        }

        return outcomes;
    }
}
