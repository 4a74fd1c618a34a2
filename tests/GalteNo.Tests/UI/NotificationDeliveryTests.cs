/*
 * Checks NotificationDeliveryRules.Decide, which turns a category, a severity, three flags and the
 * user's preferences into a NotificationDelivery with two channel switches. Each case below
 * changes one input from default preferences and an Info download notice.
 */
using GalteNo.AppServices;
using GalteNo.Domain.Notifications;
using GalteNo.UI;

namespace GalteNo.Tests.UI;

public sealed class NotificationDeliveryTests
{
    [Fact]
    public void Toast_needs_the_window_shown_and_the_balloon_a_launcher_not_in_use()
    {
        var preferences = new NotificationPreferences();
        // With the first two flags set, only the first channel is used; with every flag clear,
        // only the second is used; and turning WindowsEnabled off silences both.
        Assert.Equal(new NotificationDelivery(true, false),
            NotificationDeliveryRules.Decide(NotificationCategory.Download, NotificationSeverity.Info, true, true, false, preferences));
        Assert.Equal(new NotificationDelivery(false, true),
            NotificationDeliveryRules.Decide(NotificationCategory.Download, NotificationSeverity.Info, false, false, false, preferences));
        Assert.Equal(new NotificationDelivery(false, false),
            NotificationDeliveryRules.Decide(NotificationCategory.Download, NotificationSeverity.Info, false, false, false, preferences with { WindowsEnabled = false }));
    }

    [Fact]
    public void A_switched_off_category_and_a_quiet_game_hold_notices_back_but_not_errors_in_game()
    {
        var preferences = new NotificationPreferences();
        // Switching the Install category off holds back even an Error.
        Assert.Equal(new NotificationDelivery(false, false),
            NotificationDeliveryRules.Decide(NotificationCategory.Install, NotificationSeverity.Error, true, false, false, preferences with { Install = false }));
        // With the third flag set, a Game warning is held back, but a Game error is delivered on
        // both channels.
        Assert.Equal(new NotificationDelivery(false, false),
            NotificationDeliveryRules.Decide(NotificationCategory.Game, NotificationSeverity.Warning, true, false, true, preferences));
        Assert.Equal(new NotificationDelivery(true, true),
            NotificationDeliveryRules.Decide(NotificationCategory.Game, NotificationSeverity.Error, true, false, true, preferences));
    }
}
