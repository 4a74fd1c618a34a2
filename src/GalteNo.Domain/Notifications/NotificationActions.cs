/*
 * Where a notification leads and which action it offers; None, value zero, is each enum's default.
 */
namespace GalteNo.Domain.Notifications;

public enum NotificationTarget
{
    None = 0,
    Downloads = 1,
    InstalledGames = 2,
    GameDetails = 3,
    Settings = 4,
    SiteNotifications = 5,
    SupportTickets = 6
}

public enum NotificationAction
{
    None = 0,
    PlayGame = 1,
    RetryInstall = 2
}
