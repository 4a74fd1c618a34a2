namespace GalteNo.AppServices;

/// <summary>
/// Settings store for the system-notification channels (tray balloon + toast). The
/// notification center always keeps everything; the preferences gate only the OS-level
/// presentation (see <see cref="NotificationPreferences"/>).
/// </summary>
public interface INotificationPreferences
{
    /// <summary>
    /// Last loaded or saved preferences; what the presentation channels gate on.
    /// </summary>
    NotificationPreferences Current { get; }

    /// <summary>Raised after save/load so open presentation channels re-apply.</summary>
    event EventHandler? Changed;

    /// <summary>
    /// Reads stored preferences, then raises Changed.
    /// </summary>
    Task LoadAsync(CancellationToken cancellationToken = default);
    /// <summary>
    /// Stores the preferences and raises Changed so channels re-apply them.
    /// </summary>
    Task SaveAsync(NotificationPreferences preferences, CancellationToken cancellationToken = default);
}
