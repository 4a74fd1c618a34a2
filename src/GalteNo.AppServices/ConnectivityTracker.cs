namespace GalteNo.AppServices;

/// <summary>
/// Decides online versus offline from a stream of probe results. The rule is
/// small but worth pinning in a test: noticing you are online is immediate,
/// while noticing you are offline waits for more than one failure, so a single
/// dropped request never empties the catalogue.
/// </summary>
public sealed class ConnectivityTracker
{
    /// <summary>Failed probes in a row before the app believes it is offline.</summary>
    public const int FailuresBeforeOffline = 2;

    /// <summary>
    /// Consecutive failures only; reset by any success.
    /// </summary>
    private int _failures;

    public ConnectivityState State { get; private set; }

    /// <returns>The new state when this result changed it, otherwise null.</returns>
    public ConnectivityState? Record(bool reachable, bool definitive = false)
    {
        var before = State;

        if (reachable)
        {
            _failures = 0;
            State = ConnectivityState.Online;
        }
        else
        {
            _failures++;

            // A definitive failure is an HTTP response from the host but not the
            // resource the caller asked for — the site itself is down. That is
            // not situational and should not wait for a second confirmation.
            if (State != ConnectivityState.Online || definitive || _failures >= FailuresBeforeOffline)
            {
                State = ConnectivityState.Offline;
            }
        }

        // Null for no change, so callers raise their event only on real transitions.
        return State == before ? null : State;
    }
}
