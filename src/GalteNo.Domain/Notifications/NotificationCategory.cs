/*
 * Categories of notification; Download comes first, so it is the default value.
 */
namespace GalteNo.Domain.Notifications;

public enum NotificationCategory
{
    Download,
    Install,
    Game,
    System,
    Account
}
