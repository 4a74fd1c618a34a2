namespace GalteNo.AppServices;

/// <summary>
/// Whether the site answers, probed in the background.
/// </summary>
public interface IConnectivityService
{
    event EventHandler<ConnectivityState>? StateChanged;

    ConnectivityState State { get; }

    void Start();

    Task<ConnectivityState> ProbeNowAsync(CancellationToken cancellationToken = default);

    /// <summary>A page failed to load: probe now rather than at the next interval.</summary>
    void ReportNavigationFailure();
}
