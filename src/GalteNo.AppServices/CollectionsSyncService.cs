using Microsoft.Extensions.Logging;
using GalteNo.Api;
using GalteNo.Common.Results;
using GalteNo.Domain.Account;
using GalteNo.Domain.Library;

namespace GalteNo.AppServices;

/// <summary>
/// Keeps the site's collections and the offline store in step, both ways.
/// Whichever side changed more recently wins. When both changed, the two
/// lists are combined rather than one of them being thrown away: a website
/// collection never disappears, and a collection created offline is kept too.
/// </summary>
internal sealed class CollectionsSyncService : ICollectionsSyncService, IDisposable
{
    /// <summary>
    /// How often a signed-in reader's collections are reconciled in the
    /// background. Less often than playback progress because collections
    /// change far less frequently; the drift in between is acceptable and a
    /// pull on demand closes it when it matters.
    /// </summary>
    private static readonly TimeSpan Every = TimeSpan.FromMinutes(5);

    /// <summary>Quiet period after a local edit before it is pushed.</summary>
    private static readonly TimeSpan PushDelay = TimeSpan.FromSeconds(2);

    private readonly IAccountSessionService _session;
    private readonly IPublicAccountApiClient _api;
    private readonly IMyGamesStateService _state;
    private readonly ILogger<CollectionsSyncService> _logger;

    /// <summary>
    /// Serialises whole sync runs, so the background timer, a sign-in and a debounced push never
    /// read and write the collections at the same time.
    /// </summary>
    private readonly SemaphoreSlim _gate = new(1, 1);
    private readonly CancellationTokenSource _stop = new();

    private bool _started;
    /// <summary>
    /// Raised on every local edit; a delayed push runs only if no later edit has raised it since.
    /// </summary>
    private int _pushVersion;

    public CollectionsSyncService(
        IAccountSessionService session,
        IPublicAccountApiClient api,
        IMyGamesStateService state,
        ILogger<CollectionsSyncService> logger)
    {
        _session = session;
        _api = api;
        _state = state;
        _logger = logger;
    }

    /// <summary>
    /// The collections changed on the account side and the local state moved
    /// to match, so anything holding the old list should reload.
    /// </summary>
    public event EventHandler? Pulled;

    public void Dispose()
    {
        _stop.Cancel();
        _stop.Dispose();
        _gate.Dispose();
    }

    public void Start()
    {
        // Not thread-safe; a second call before the first returns could subscribe the handlers
        // twice.
        if (_started)
        {
            return;
        }

        _started = true;

        // Signing in is the natural moment to bring the two together.
        _session.Changed += (_, _) => _ = Task.Run(() => SyncAsync(_stop.Token));

        // A local edit is pushed after a short quiet period, not on every
        // keystroke, and not only at the next interval.
        _state.CollectionsChanged += (_, _) => PushSoonAsync();

        _ = Task.Run(async () =>
        {
            using var timer = new PeriodicTimer(Every);
            try
            {
                await SyncAsync(_stop.Token).ConfigureAwait(false);
                while (await timer.WaitForNextTickAsync(_stop.Token).ConfigureAwait(false))
                {
                    await SyncAsync(_stop.Token).ConfigureAwait(false);
                }
            }
            catch (OperationCanceledException)
            {
            }
        });
    }

    private async Task PushSoonAsync()
    {
        // Example: edits at 0 s and 1 s give versions 1 and 2; the first wakes at 2 s, sees 2 and
        // does nothing, and only the second syncs, at 3 s.
        var version = Interlocked.Increment(ref _pushVersion);

        try
        {
            await Task.Delay(PushDelay, _stop.Token).ConfigureAwait(false);
            if (version == Volatile.Read(ref _pushVersion))
            {
                await SyncAsync(_stop.Token).ConfigureAwait(false);
            }
        }
        catch (OperationCanceledException)
        {
        }
    }

    public async Task<Result> SyncAsync(CancellationToken cancellationToken = default)
    {
        // Signed out, or no account key to stamp ownership with: nothing to reconcile, and that
        // counts as success, not failure.
        if (_session.State != AccountState.SignedIn || _session.Current is not { } account || string.IsNullOrWhiteSpace(account.Mobile))
        {
            return Result.Success();
        }

        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            var remote = await _api.GetCollectionsAsync(account.Token, cancellationToken).ConfigureAwait(false);
            if (remote.IsFailure)
            {
                // A rejected token marks the session so the user is asked to sign in again instead
                // of retrying it every interval.
                if (remote.Error.Code == "Account.Unauthorized")
                {
                    await _session.MarkRejectedAsync(cancellationToken).ConfigureAwait(false);
                }
                return Result.Failure(remote.Error);
            }

            var local = await _state.GetAsync(cancellationToken).ConfigureAwait(false);
            var remoteNames = CollectionsSyncLogic.FromJson(remote.Value.Json);

            switch (CollectionsSyncLogic.Decide(
                local.Collections.Count, local.CollectionsUpdatedAtUtc, local.CollectionsOwner,
                remoteNames.Count, remote.Value.UpdatedAtUtc, account.Mobile))
            {
                case CollectionsSyncAction.Pull:
                    await _state.ReplaceCollectionsAsync(
                        remoteNames, remote.Value.UpdatedAtUtc, account.Mobile, cancellationToken).ConfigureAwait(false);
                    // Raised only after the local state has been replaced, so listeners reload the
                    // new list.
                    Pulled?.Invoke(this, EventArgs.Empty);
                    break;

                case CollectionsSyncAction.Push:
                    return await PushAsync(account, local.Collections, cancellationToken).ConfigureAwait(false);

                case CollectionsSyncAction.Merge:
                    var merged = CollectionsSyncLogic.Merge(remoteNames, local.Collections);
                    // Keeps the local stamp rather than the remote one, so the merged list still
                    // counts as newer until the push below returns the server's stamp.
                    await _state.ReplaceCollectionsAsync(merged, local.CollectionsUpdatedAtUtc, account.Mobile, cancellationToken).ConfigureAwait(false);
                    Pulled?.Invoke(this, EventArgs.Empty);
                    return await PushAsync(account, merged, cancellationToken).ConfigureAwait(false);

                // Any other decision means no data moves; an unowned stamp is claimed for this
                // account so later decisions can compare owners.
                default:
                    // Already in step: just absorb the account the stamp came from.
                    if (local.CollectionsOwner is null)
                    {
                        await _state.MarkCollectionsSyncedAsync(local.CollectionsUpdatedAtUtc, account.Mobile, cancellationToken).ConfigureAwait(false);
                    }
                    break;
            }

            return Result.Success();
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            _logger.LogWarning(ex, "Could not sync the collections");
            return Result.Failure(new Error("Collections.SyncFailed", "کالکشن‌ها همگام نشد."));
        }
        finally
        {
            _gate.Release();
        }
    }

    private async Task<Result> PushAsync(GalteNo.Domain.Account.AccountSession account, IReadOnlyList<CollectionDefinition> collections, CancellationToken cancellationToken)
    {
        var pushed = await _api.SaveCollectionsAsync(account.Token, CollectionsSyncLogic.ToJson(collections), cancellationToken).ConfigureAwait(false);
        if (pushed.IsFailure)
        {
            return Result.Failure(pushed.Error);
        }

        // Stores the server's stamp, not a local clock, so the next comparison uses the same clock
        // on both sides.
        await _state.MarkCollectionsSyncedAsync(pushed.Value.UpdatedAtUtc, account.Mobile, cancellationToken).ConfigureAwait(false);
        return Result.Success();
    }
}
