namespace GalteNo.AppServices;

/// <summary>
/// The counters the shell shows beside the account: unread site notifications.
/// </summary>
public interface IAccountBadgesService
{
    /// <summary>Raised when a refresh changes a counter.</summary>
    event EventHandler? Changed;

    /// <summary>Unread notifications on the site account; zero while signed out.</summary>
    int UnreadNotifications { get; }

    Task RefreshAsync(CancellationToken cancellationToken = default);
}
