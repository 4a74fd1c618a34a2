using Microsoft.Extensions.Logging;
using GalteNo.AppServices.Messages;
using GalteNo.Api;
using GalteNo.Common.Results;
using GalteNo.Domain.Account;
 
namespace GalteNo.AppServices;
 
/// <summary>
/// Keeps the play time on the account's page up to date while the app is open.
/// </summary>
/// <remarks>
/// Three moments matter: whenever the account session changes, such as right after somebody logs in;
/// a few seconds after a game closes; and every ten minutes, so a long game session shows as more
/// than what it was when it started.
///
/// What is reported is recomputed from the local totals every time. Only games whose total has grown
/// since the last successful report for the same account are sent again.
///
/// It never runs while nobody is signed in.
/// </remarks>
internal sealed class PlaytimeSyncService : IPlaytimeSyncService, IDisposable
{
    private static readonly TimeSpan Every = TimeSpan.FromMinutes(10);
    private static readonly TimeSpan AfterSessionDelay = TimeSpan.FromSeconds(5);
 
    private readonly IAccountSessionService _session;
    private readonly IPublicAccountApiClient _api;
    private readonly IPlaySessionService _playSessions;
    private readonly IAppMessenger _messenger;
    private readonly ILogger<PlaytimeSyncService> _logger;
 
    private readonly SemaphoreSlim _gate = new(1, 1);
    private readonly CancellationTokenSource _stop = new();
    private readonly Dictionary<int, int> _sent = [];
    private string? _sentFor;
    private bool _started;
    private int _pushVersion;
 
    public PlaytimeSyncService(
        IAccountSessionService session,
        IPublicAccountApiClient api,
        IPlaySessionService playSessions,
        IAppMessenger messenger,
        ILogger<PlaytimeSyncService> logger)
    {
        _session = session;
        _api = api;
        _playSessions = playSessions;
        _messenger = messenger;
        _logger = logger;
    }
 
    public void Dispose()
    {
        _stop.Cancel();
        _stop.Dispose();
        _gate.Dispose();
    }
 
    public void Start()
    {
        if (_started)
            return;
        _started = true;
 
        // Each session change runs its own sync on the thread pool; the gate inside SyncAsync
        // stops two of them reporting at once.
        _session.Changed += (_, _) => _ = Task.Run(() => SyncAsync(_stop.Token));
        // Only the end of a game session triggers a report; a session starting changes no total
        // worth sending.
        _messenger.Subscribe<PlaySessionChangedMessage>(this, m => { if (!m.IsRunning) _ = SyncSoonAsync(); });
 
        _ = Task.Run(async () =>
        {
            using var timer = new PeriodicTimer(Every);
            try
            {
                await SyncAsync(_stop.Token).ConfigureAwait(false);
                // The first sync runs before the first tick, so a player already signed in at
                // start is reported at once rather than ten minutes later.
                while (await timer.WaitForNextTickAsync(_stop.Token).ConfigureAwait(false))
                    await SyncAsync(_stop.Token).ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
            }
        });
    }
 
    // A few seconds after a game closes, so the time it was closed records is the figure sent.
    private async Task SyncSoonAsync()
    {
        // Each closed game bumps the version, so of several games closed within the delay only the
        // last one's wait goes on to sync.
        var version = Interlocked.Increment(ref _pushVersion);
        try
        {
            await Task.Delay(AfterSessionDelay, _stop.Token).ConfigureAwait(false);
            if (version == Volatile.Read(ref _pushVersion))
                await SyncAsync(_stop.Token).ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
        }
    }
 
    public async Task<Result> SyncAsync(CancellationToken cancellationToken = default)
    {
        // Without a signed-in account with a mobile number there is nothing to report against, and
        // that counts as success rather than a failure.
        if (_session.State != AccountState.SignedIn || _session.Current is not { } account || string.IsNullOrWhiteSpace(account.Mobile))
            return Result.Success();
 
        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            // The sent totals belong to one account; on a different sign-in they are forgotten, so
            // the new account gets every game once.
            if (!string.Equals(_sentFor, account.Mobile, StringComparison.Ordinal))
            {
                _sent.Clear();
                _sentFor = account.Mobile;
            }
 
            var games = await _playSessions.GetMostPlayedAsync(PlaytimeSyncLogic.MaxGames, cancellationToken).ConfigureAwait(false);
            var report = PlaytimeSyncLogic.Build(games, _sent);
            if (report.Count == 0)
                return Result.Success();
 
            var saved = await _api.SavePlaytimeAsync(account.Token, report, cancellationToken).ConfigureAwait(false);
            if (saved.IsFailure)
            {
                // A rejected token is handed back to the session so the sign-in state follows the
                // server's answer.
                if (saved.Error.Code is "Account.Unauthorized" or "Account.UpdateFailed")
                    await _session.MarkRejectedAsync(cancellationToken).ConfigureAwait(false);
                return Result.Failure(saved.Error);
            }
 
            // Totals are remembered only after a successful save, so a failed request is retried
            // in full on the next sync.
            foreach (var entry in report)
                _sent[entry.ContentId] = entry.TotalMinutes;
            return Result.Success();
        }
        catch (Exception error) when (error is not OperationCanceledException)
        {
            _logger.LogWarning(error, "Could not report the play time");
            return Result.Failure(new Error("Playtime.SyncFailed", "زمان بازی همگام نشد."));
        }
        finally
        {
            _gate.Release();
        }
    }
}
