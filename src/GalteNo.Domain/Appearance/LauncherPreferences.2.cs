/*
 * Immutable launcher preference values; Default leaves the sidebar unpinned, closes to tray and
 * opens Home.
 */
namespace GalteNo.Domain.Appearance;

public sealed record LauncherPreferences(
    bool SidebarPinned,
    bool CloseToTray,
    string StartPage,
    bool SidebarCollapsed = false)
{
    public static LauncherPreferences Default { get; } = new(false, true, "Home", false);
}
