using GalteNo.AppServices;
using GalteNo.Domain.Notifications;

namespace GalteNo.UI;

/// <summary>Where one notification shows: a toast in the launcher, a Windows balloon, both or neither.</summary>
public sealed record NotificationDelivery(bool InLauncher, bool Windows);

/// <summary>
/// The delivery rules: a category switched off shows nowhere; while a game runs, only errors get
/// through when the player asked for quiet; the toast needs the launcher on screen, and the
/// balloon is for when the launcher is not the window in use.
/// </summary>
public static class NotificationDeliveryRules
{
    public static NotificationDelivery Decide(NotificationCategory category, NotificationSeverity severity,
        bool windowVisible, bool appActive, bool inGame, NotificationPreferences preferences)
    {
        if (!preferences.IsEnabled(category) || (inGame && preferences.QuietDuringGames && severity != NotificationSeverity.Error))
        {
            return new NotificationDelivery(false, false);
        }

        return new NotificationDelivery(windowVisible, preferences.WindowsEnabled && !appActive);
    }
}
