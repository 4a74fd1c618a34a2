/*
 * Holds launcher settings; Default leaves the sidebar unpinned and uncollapsed, enables
 * CloseToTray, starts on Home, and keeps the declared big-picture defaults.
 */
namespace GalteNo.Domain.Appearance;

public sealed record LauncherPreferences(
    bool SidebarPinned,
    bool CloseToTray,
    string StartPage,
    bool SidebarCollapsed = false,
    string BigPictureStart = "Off",
    bool BigPictureSounds = true,
    bool BigPictureTourSeen = false,
    bool BigPictureWasActive = false,
    string BigPictureLastPage = "")
{
    public static LauncherPreferences Default { get; } = new(
        false,
        true,
        "Home",
        false);
}
