using System.Net.Http;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;

namespace GalteNo.AppServices;

/// <summary>
/// Actively confirms whether the site is reachable. It does not rely only on a
/// platform's reported connection status: that status is a guess based on the
/// network adapter and not on whether the host actually answers.
/// </summary>
internal sealed class ConnectivityService : IConnectivityService, IDisposable
{
    /// <summary>
    /// How often the loop re-checks while offline, so recovery does not have to
    /// wait for the next catalogue refresh.
    /// </summary>
    private static readonly TimeSpan OfflineInterval = TimeSpan.FromSeconds(30);

    private readonly HttpClient _http;
    private readonly Uri _target;
    private readonly ILogger<ConnectivityService> _logger;

    private CancellationTokenSource? _loop;

    // Both probes (startup and the resume handler) can be in flight at once,
    // and each owns a new HttpRequestMessage. HttpRequestMessage is single-use
    // and is disposed when the request completes — so when two probes touch
    // such instances the second sees an already-disposed one and throws
    // ObjectDisposedException, which used to escape as an unhandled background
    // task crash. Serialising probes removes the race instead of patching the
    // symptom; the state machine was always meant to act on one result at a time.
    private readonly object _lock = new();
    /// <summary>
    /// The tracker has no locking of its own; every read and write of it goes through _lock.
    /// </summary>
    private readonly ConnectivityTracker _tracker = new();
    private readonly SemaphoreSlim _probing = new(1, 1);

    public ConnectivityService(HttpClient http, IConfiguration configuration, ILogger<ConnectivityService> logger)
    {
        _http = http;
        _logger = logger;

        // The trailing slash is trimmed, then one is added back, so the target is always the site
        // root with exactly one slash.
        var siteUrl = (configuration["Website:BaseUrl"] ?? "https://site.example").TrimEnd('/');
        _target = new Uri(siteUrl + "/", UriKind.Absolute);
    }

    public event EventHandler<ConnectivityState>? StateChanged;

    public ConnectivityState State
    {
        get { lock (_lock) return _tracker.State; }
    }

    public void Start()
    {
        if (_loop is not null)
        {
            return;
        }

        _loop = new CancellationTokenSource();
        var token = _loop.Token;

        _ = Task.Run(async () =>
        {
            try
            {
                await ProbeNowAsync(token).ConfigureAwait(false);

                // While online, failures arrive through ordinary use, so the
                // loop only needs to notice the offline-to-online transition.
                // Re-checking sooner while online would be a connection per
                // minute per client for no benefit.
                while (!token.IsCancellationRequested)
                {
                    await Task.Delay(OfflineInterval, token).ConfigureAwait(false);
                    // While online this only waits; the next probe comes from a navigation failure
                    // or an explicit call.
                    if (State != ConnectivityState.Online)
                    {
                        await ProbeNowAsync(token).ConfigureAwait(false);
                    }
                }
            }
            catch (OperationCanceledException)
            {
            }
        }, token);
    }

    public async Task<ConnectivityState> ProbeNowAsync(CancellationToken cancellationToken = default)
    {
        await _probing.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            var reachable = await IsReachableAsync(cancellationToken).ConfigureAwait(false);
            // A routine probe is never definitive; a failure while online needs a second one to go
            // offline.
            return Apply(reachable, definitive: false);
        }
        finally
        {
            _probing.Release();
        }
    }

    public void ReportNavigationFailure()
    {
        // Confirm before downgrading, and only downgrade when the host really is
        // down. A single dropped request inside an otherwise healthy session
        // must not flip the whole UI to offline — the version that did this was
        // the cause of the client going offline while the site was healthy.
        _ = Task.Run(async () =>
        {
            try
            {
                var reachable = await IsReachableAsync(CancellationToken.None).ConfigureAwait(false);
                // The host failed a fresh probe right after a request failed, so it goes offline
                // at once without waiting for a second failure.
                Apply(reachable, definitive: !reachable);
            }
            catch (Exception ex)
            {
                // This runs unobserved in the background, so an exception is logged here rather
                // than left unhandled.
                _logger.LogDebug(ex, "Connectivity probe after a navigation failure threw");
            }
        });
    }

    private async Task<bool> IsReachableAsync(CancellationToken cancellationToken)
    {
        try
        {
            using var request = new HttpRequestMessage(HttpMethod.Head, _target);

            // Any HTTP response at all proves the host answered, including an
            // error status. Only a network-level failure counts as no connection.
            using var response = await _http.SendAsync(
                request, HttpCompletionOption.ResponseHeadersRead, cancellationToken)
                .ConfigureAwait(false);

            return true;
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or OperationCanceledException)
        {
            // A cancellation is shutdown, not evidence that the network is down,
            // and must not be recorded as a failed probe.
            cancellationToken.ThrowIfCancellationRequested();

            return false;
        }
    }

    private ConnectivityState Apply(bool reachable, bool definitive)
    {
        ConnectivityState? changed;
        ConnectivityState current;

        lock (_lock)
        {
            changed = _tracker.Record(reachable, definitive);
            current = _tracker.State;
        }

        if (changed is { } state)
        {
            // Raised outside the lock, so a handler that reads State or starts a probe cannot
            // deadlock.
            StateChanged?.Invoke(this, state);
        }

        return current;
    }

    public void Dispose()
    {
        _loop?.Cancel();
        _loop?.Dispose();
        _probing.Dispose();
    }
}
