/*
 * Groups notifications by area; Download, value zero, is the default.
 */
namespace GalteNo.Domain.Notifications;

public enum NotificationCategory
{
    Download = 0,
    Install = 1,
    Game = 2,
    System = 3,
    Account = 4
}
