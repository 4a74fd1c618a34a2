/*
 * Actions attached to a notification; None, value zero, is the default.
 */
namespace GalteNo.Domain.Notifications;

public enum NotificationAction
{
    None,
    PlayGame,
    RetryInstall
}
