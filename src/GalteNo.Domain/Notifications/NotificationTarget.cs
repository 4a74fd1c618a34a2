/*
 * Places a notification can point to; None, value zero, is the default.
 */
namespace GalteNo.Domain.Notifications;

public enum NotificationTarget
{
    None,
    Downloads,
    InstalledGames,
    GameDetails,
    Updates,
    Settings,
    SiteNotifications,
    SupportTickets
}
