/*
 * Severity levels for notifications, from Info at zero up to Error.
 */
namespace GalteNo.Domain.Notifications;

public enum NotificationSeverity
{
    Info = 0,
    Success = 1,
    Warning = 2,
    Error = 3
}
