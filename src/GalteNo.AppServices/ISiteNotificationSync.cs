namespace GalteNo.AppServices;

/// <summary>
/// Background poller for the signed-in account's site notification inbox. Fires on
/// launcher startup and periodically afterwards while the launcher is running. Never
/// throws into its host: a poll failure is a non-event and the next attempt just tries again.
/// </summary>
public interface ISiteNotificationSync
{
    /// <summary>Kicks off the first poll and schedules the rest.</summary>
    void Start();

    /// <summary>
    /// One poll of the inbox; new site notices go into the notification center.
    /// </summary>
    Task PollAsync(CancellationToken cancellationToken = default);
}
