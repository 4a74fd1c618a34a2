/*
 * Holds user notification settings with defaults: per-category switches, toast duration and
 * behaviour flags, plus a way to clamp the duration into range.
 */
using GalteNo.Domain.Notifications;

namespace GalteNo.AppServices;

public sealed record NotificationPreferences(
    bool Download = true, bool Install = true, bool Game = true,
    bool System = true, bool Account = true,
    int ToastSeconds = 6,
    bool PersistentErrors = true,
    bool Sound = false,
    bool QuietDuringGames = true,
    bool WindowsEnabled = true)
{
    public const int MinSeconds = 3;
    public const int MaxSeconds = 15;

    /// <summary>
    /// Any category not listed, including `System` itself, falls back to the `System` switch.
    /// </summary>
    public bool IsEnabled(NotificationCategory category) => category switch
    {
        NotificationCategory.Download => Download,
        NotificationCategory.Install => Install,
        NotificationCategory.Game => Game,
        NotificationCategory.Account => Account,
        _ => System
    };

    /// <summary>
    /// Clamps the duration, so 20 becomes 15 and 1 becomes 3, while every other setting is copied
    /// unchanged.
    /// </summary>
    public NotificationPreferences Normalized() => this with { ToastSeconds = Math.Clamp(ToastSeconds, MinSeconds, MaxSeconds) };
}
