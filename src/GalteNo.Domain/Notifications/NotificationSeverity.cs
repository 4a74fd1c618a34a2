/*
 * Notification severities numbered zero to three, Info to Error; Info is the default.
 */
namespace GalteNo.Domain.Notifications;

public enum NotificationSeverity
{
    Info,
    Success,
    Warning,
    Error
}
