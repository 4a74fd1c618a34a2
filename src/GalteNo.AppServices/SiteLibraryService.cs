/*
 * Keeps a local copy of the signed-in account's website library, in memory and in the key-value
 * store, and keeps local favourites in agreement with it. StartAsync loads the stored copy, hooks
 * session changes and starts a loop that refreshes at once and then on a fixed period. Refreshes,
 * adds, removes and sign-out all end in ApplyAsync, which replaces the entry list and id set,
 * persists the list and raises Changed only when the list differs. A single-slot semaphore keeps
 * refreshes from overlapping, and each successful fetch is followed by a two-way favourites
 * reconcile that skips contents whose toggle is still in flight. A token the site refuses is
 * reported to the session service, whose change event makes this class refresh or clear the
 * mirror.
 */
using System.Text.Json;
using GalteNo.Api;
using GalteNo.Common.Results;
using GalteNo.Domain.Account;
using GalteNo.Storage;
using Microsoft.Extensions.Logging;

namespace GalteNo.AppServices;

/// <summary>
/// The signed-in account's library on the website, mirrored so the client can read it
/// without a network round trip and keep it for an offline start.
/// </summary>
internal sealed class SiteLibraryService : ISiteLibraryService, IDisposable
{
    /// <summary>
    /// LoadStoredAsync and ApplyAsync read and write the serialized entry list under this one key,
    /// so both must use it.
    /// </summary>
    private const string StoreKey = "library.site.v1";

    /// <summary>
    /// The background loop refreshes immediately on start and then waits this long between
    /// refreshes.
    /// </summary>
    private static readonly TimeSpan RefreshEvery = TimeSpan.FromMinutes(5);

    /// <summary>
    /// Web defaults (camelCase names, case-insensitive reading) are used for both writing and
    /// reading the stored list, so what ApplyAsync writes reads back in LoadStoredAsync.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    private readonly IAccountSessionService _session;
    private readonly IPublicAccountApiClient _api;
    private readonly IKeyValueRepository _store;
    private readonly IFavoriteRepository _favorites;
    private readonly IAppMessenger _messenger;
    private readonly ILogger<SiteLibraryService> _logger;

    /// <summary>
    /// Set by the first StartAsync so a second call neither reloads, subscribes a second handler
    /// nor starts a second timer loop.
    /// </summary>
    private bool _started;
    /// <summary>
    /// Ids EnsureInLibraryAsync has already sent; an id leaves this set only after an ordinary
    /// failure, so a success or a rejected session keeps it from being sent again by this instance.
    /// </summary>
    private readonly HashSet<int> _attempted = [];
    /// <summary>
    /// Contents whose favourite toggle has been sent but not confirmed; every access locks on the
    /// set itself.
    /// </summary>
    private readonly HashSet<int> _pendingFavorites = [];
    /// <summary>
    /// RefreshAsync takes this with a zero wait and skips when it is held, while the sign-out clear
    /// waits for it, so a clear never interleaves with a refresh.
    /// </summary>
    private readonly SemaphoreSlim _gate = new(1, 1);
    /// <summary>
    /// Cancelled in Dispose to end the timer loop and any session-change work still running.
    /// </summary>
    private readonly CancellationTokenSource _stop = new();

    private IReadOnlyList<SiteLibraryEntry> _entries = [];
    /// <summary>
    /// Holds the content ids of _entries so Contains is a set lookup; both fields are reassigned
    /// together rather than edited.
    /// </summary>
    private HashSet<int> _ids = [];

    public SiteLibraryService(
        IAccountSessionService session,
        IPublicAccountApiClient api,
        IKeyValueRepository store,
        IFavoriteRepository favorites,
        IAppMessenger messenger,
        ILogger<SiteLibraryService> logger) =>
        (_session, _api, _store, _favorites, _messenger, _logger)
        = (session, api, store, favorites, messenger, logger);

    public event EventHandler? Changed;

    public IReadOnlyList<SiteLibraryEntry> Entries => _entries;

    public bool Contains(int contentId) => _ids.Contains(contentId);

    public void Dispose()
    {
        // Cancelling before disposing lets the loop's pending tick and any refresh observe
        // cancellation.
        _stop.Cancel();
        _stop.Dispose();
        _gate.Dispose();
    }

    public async Task StartAsync(CancellationToken cancellationToken = default)
    {
        if (_started)
        {
            return;
        }

        _started = true;
        // The stored list is read only when already signed in, so a signed-out start begins with
        // an empty library.
        if (_session.State == AccountState.SignedIn)
        {
            await LoadStoredAsync(cancellationToken).ConfigureAwait(false);
        }

        _session.Changed += (_, _) => _ = Task.Run(OnSessionChangedAsync);

        _ = Task.Run(async () =>
        {
            using var timer = new PeriodicTimer(RefreshEvery);
            try
            {
                // WaitForNextTickAsync and RefreshAsync both let OperationCanceledException escape
                // once _stop is cancelled, and the empty catch ends the loop quietly.
                await RefreshAsync(_stop.Token).ConfigureAwait(false);
                while (await timer.WaitForNextTickAsync(_stop.Token).ConfigureAwait(false))
                {
                    await RefreshAsync(_stop.Token).ConfigureAwait(false);
                }
            }
            catch (OperationCanceledException)
            {
            }
        });
    }

    public async Task<Result> RefreshAsync(CancellationToken cancellationToken = default)
    {
        // Being signed out is not an error here: there is nothing to fetch, so the call succeeds.
        if (_session.State != AccountState.SignedIn || _session.Current is not { } account)
        {
            return Result.Success();
        }

        // If another refresh holds the gate, this call returns success at once without fetching;
        // the running refresh's outcome stands for both.
        if (!await _gate.WaitAsync(0, cancellationToken).ConfigureAwait(false))
        {
            return Result.Success();
        }

        try
        {
            var result = await _api.GetLibraryAsync(account.Token, cancellationToken).ConfigureAwait(false);
            if (result.IsFailure)
            {
                // `Unauthorized` is the way the site says a token is no longer
                // accepted, so the session learns within one round trip.
                if (result.Error.Code == "Account.Unauthorized")
                {
                    await _session.MarkRejectedAsync(cancellationToken).ConfigureAwait(false);
                }

                return Result.Failure(result.Error);
            }

            // Duplicates are collapsed before ApplyAsync compares, so the stored list and change
            // check work on one row per content.
            var entries = Map(result.Value);
            await ApplyAsync(entries, cancellationToken).ConfigureAwait(false);
            // Reconcile runs after the new list is applied and still inside the gate, so two
            // reconcile passes never overlap.
            await ReconcileFavoritesAsync(account.Token, entries, cancellationToken).ConfigureAwait(false);
            return Result.Success();
        }
        catch (Exception error) when (error is not OperationCanceledException)
        {
            // Cancellation is rethrown; any other exception is logged and turned into a generic
            // failure with a user-facing message.
            _logger.LogWarning(error, "Could not refresh the account library");
            return Result.Failure(new Error("Library.RefreshFailed", "کتابخانه‌ی حساب بارگذاری نشد."));
        }
        finally
        {
            // Only reached after a successful WaitAsync, because the failed-wait branch returns
            // before the try.
            _gate.Release();
        }
    }

    public async Task EnsureInLibraryAsync(IEnumerable<int> contentIds, CancellationToken cancellationToken = default)
    {
        if (_session.State != AccountState.SignedIn || _session.Current is not { } account)
        {
            return;
        }

        // One action can land here with dozens of ids: at most forty missing ones are
        // added, and an id already tried is not tried again.
        var pending = contentIds
            .Where(id => id > 0 && !_ids.Contains(id) && !_attempted.Contains(id))
            .Distinct()
            .Take(40)
            .ToList();

        // Example: ids [5, 5, 0, 7] with 7 already in the library leave pending as [5]; nothing
        // left means no request at all.
        if (pending.Count == 0)
        {
            return;
        }

        var changed = false;
        foreach (var id in pending)
        {
            // Marked before the request so a concurrent call with the same id filters it out.
            _attempted.Add(id);
            var result = await _api.AddToLibraryAsync(account.Token, id, cancellationToken).ConfigureAwait(false);
            if (result.IsSuccess)
            {
                changed = true;
                continue;
            }

            // A rejected session stops everything, not just this request: there is
            // no point repeating it many times, and the session is what the rest of
            // the app reacts to.
            if (result.Error.Code is "Account.Unauthorized" or "Account.UpdateFailed")
            {
                await _session.MarkRejectedAsync(cancellationToken).ConfigureAwait(false);
                return;
            }

            // Any other failure makes the id eligible again and ends this batch without sending
            // the remaining ids.
            _attempted.Remove(id);
            return;
        }

        if (changed)
        {
            // One refresh after the whole batch instead of one per added id.
            await RefreshAsync(cancellationToken).ConfigureAwait(false);
        }
    }

    public async Task MirrorFavoriteAsync(int contentId, bool favorite, CancellationToken cancellationToken = default)
    {
        if (_session.State != AccountState.SignedIn || _session.Current is not { } account)
        {
            return;
        }

        // Marked before the request so a reconcile that runs meanwhile leaves this content's local
        // favourite alone.
        lock (_pendingFavorites) { _pendingFavorites.Add(contentId); }
        var result = await _api.SetFavoriteAsync(account.Token, contentId, favorite, cancellationToken).ConfigureAwait(false);
        if (result.IsFailure)
        {
            // The content stays pending, so the reconcile pass after refreshes does
            // not overwrite the local copy: it always keeps the tap.
            return;
        }

        lock (_pendingFavorites) { _pendingFavorites.Remove(contentId); }
        // Only a confirmed toggle leaves the pending set and triggers a refresh to pull the site's
        // view.
        await RefreshAsync(cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Makes the two directions of the favourites mirror each other settle on one
    /// opinion per content. Wherever the site and the client disagree, the site wins,
    /// except for a toggle that still has not reached the site. Local favourites the
    /// site does not know yet are sent to it.
    /// </summary>
    private async Task ReconcileFavoritesAsync(
        string token,
        IReadOnlyList<SiteLibraryEntry> entries,
        CancellationToken cancellationToken)
    {
        try
        {
            var local = await _favorites.GetAllContentIdsAsync(cancellationToken).ConfigureAwait(false);
            HashSet<int> pending;
            // A snapshot copied under the lock lets the loop below read it without holding the
            // lock across awaits.
            lock (_pendingFavorites) { pending = [.. _pendingFavorites]; }

            // Example: the site marks content 12 a favourite but the local store does not, so 12
            // is set locally and a FavoriteChangedMessage is published, unless 12 is pending.
            foreach (var entry in entries.Where(e => !pending.Contains(e.ContentId)))
            {
                if (entry.IsFavorite == local.Contains(entry.ContentId))
                {
                    continue;
                }

                await _favorites.SetFavoriteAsync(entry.ContentId, entry.IsFavorite, cancellationToken).ConfigureAwait(false);
                _messenger.Publish(new Messages.FavoriteChangedMessage(entry.ContentId, entry.IsFavorite));
            }

            var known = entries.Select(e => e.ContentId).ToHashSet();
            // Local favourites with no library entry are pushed to the site, at most thirty per
            // pass; the first failure stops the rest until a later pass.
            foreach (var contentId in local.Where(id => !known.Contains(id)).Take(30))
            {
                var result = await _api.SetFavoriteAsync(token, contentId, true, cancellationToken).ConfigureAwait(false);
                if (result.IsFailure)
                {
                    break;
                }
            }
        }
        catch (Exception error) when (error is not OperationCanceledException)
        {
            // A failed reconcile is only logged; the refresh that called it still reports success.
            _logger.LogDebug(error, "The favourites could not be reconciled with the account");
        }
    }

    public async Task<Result> AddAsync(int contentId, CancellationToken cancellationToken = default)
    {
        if (_session.State != AccountState.SignedIn || _session.Current is not { } account)
        {
            // Unlike RefreshAsync, adding or removing while signed out is reported as a failure.
            return Result.Failure(new Error("Library.NotSignedIn", "برای این کار باید وارد حساب شوید."));
        }

        var result = await _api.AddToLibraryAsync(account.Token, contentId, cancellationToken).ConfigureAwait(false);
        if (result.IsFailure)
        {
            return result;
        }

        // The caller gets the refresh's result, which is success also when a running refresh made
        // this one skip.
        return await RefreshAsync(cancellationToken).ConfigureAwait(false);
    }

    public async Task<Result> RemoveAsync(int contentId, CancellationToken cancellationToken = default)
    {
        if (_session.State != AccountState.SignedIn || _session.Current is not { } account)
        {
            return Result.Failure(new Error("Library.NotSignedIn", "برای این کار باید وارد حساب شوید."));
        }

        var result = await _api.RemoveFromLibraryAsync(account.Token, contentId, cancellationToken).ConfigureAwait(false);
        if (result.IsFailure)
        {
            return result;
        }

        // Drop it from the mirror now rather than waiting for the next refresh:
        // the user tapped remove, the tile should be gone.
        await ApplyAsync(_entries.Where(e => e.ContentId != contentId).ToList(), cancellationToken).ConfigureAwait(false);
        return Result.Success();
    }

    /// <summary>
    /// Collapses the server's rows into one row per content, keeping the most recent
    /// activity per content and newest first. Exposed so the mapping can be tested
    /// without a server.
    /// </summary>
    internal static IReadOnlyList<SiteLibraryEntry> Map(IEnumerable<SiteLibraryItem> items) =>
        items
            .GroupBy(i => i.ContentId)
            .Select(g => g.OrderByDescending(i => i.AddedAtUtc).First())
            .OrderByDescending(i => i.AddedAtUtc)
            .Select(i => new SiteLibraryEntry(
                i.ContentId,
                i.AddedAtUtc,
                Clean(i.Title),
                Clean(i.PersianTitle),
                Clean(i.CoverImageUrl),
                i.ReleaseYear,
                i.IsFavorite))
            .ToList();

    /// <summary>
    /// Blank text becomes null and other text is trimmed, for example "  Title " becomes "Title".
    /// </summary>
    private static string? Clean(string? text) => string.IsNullOrWhiteSpace(text) ? null : text.Trim();

    private async Task OnSessionChangedAsync()
    {
        try
        {
            // On sign-in the mirror is refreshed from the site.
            if (_session.State == AccountState.SignedIn)
            {
                await RefreshAsync(_stop.Token).ConfigureAwait(false);
                return;
            }

            // Waits rather than skips, so a refresh still running finishes before the list is
            // cleared and cannot re-apply entries after it.
            await _gate.WaitAsync(_stop.Token).ConfigureAwait(false);
            try
            {
                if (_entries.Count > 0)
                {
                    await ApplyAsync([], _stop.Token).ConfigureAwait(false);
                }
            }
            finally
            {
                _gate.Release();
            }
        }
        catch (OperationCanceledException)
        {
        }
    }

    private async Task LoadStoredAsync(CancellationToken cancellationToken)
    {
        // Only JsonException and InvalidOperationException are caught below; other errors from the
        // store propagate out of StartAsync.
        try
        {
            var raw = await _store.GetAsync(StoreKey, cancellationToken).ConfigureAwait(false);
            // Empty or whitespace text yields null, and so does stored JSON null, leaving the
            // current list untouched.
            var stored = string.IsNullOrWhiteSpace(raw)
                ? null
                : JsonSerializer.Deserialize<List<SiteLibraryEntry>>(raw, Json);
            if (stored is not null)
            {
                _entries = stored;
                _ids = stored.Select(e => e.ContentId).ToHashSet();
            }
        }
        catch (Exception error) when (error is JsonException or InvalidOperationException)
        {
            _logger.LogDebug(error, "The stored account library could not be read");
        }
    }

    private async Task ApplyAsync(IReadOnlyList<SiteLibraryEntry> entries, CancellationToken cancellationToken)
    {
        // The count check short-circuits; otherwise entries are compared in order with their
        // default equality.
        var changed = entries.Count != _entries.Count || !entries.SequenceEqual(_entries);
        // Fields are updated even when nothing changed, so the latest list instance is the one
        // exposed.
        _entries = entries;
        _ids = entries.Select(e => e.ContentId).ToHashSet();
        if (!changed)
        {
            return;
        }

        // A storage failure is logged only, and Changed is still raised for the in-memory change.
        try
        {
            await _store.SetAsync(StoreKey, JsonSerializer.Serialize(entries, Json), cancellationToken)
                .ConfigureAwait(false);
        }
        catch (Exception error) when (error is not OperationCanceledException)
        {
            _logger.LogDebug(error, "The account library could not be stored");
        }

        // Raised on whatever thread ApplyAsync continues on, since every await uses
        // ConfigureAwait(false); handlers touching UI must marshal themselves.
        Changed?.Invoke(this, EventArgs.Empty);
    }
}
