/*
 * Holds app-wide launcher state as one row of scalar columns: the first-run flag, last content
 * sync time, My Games view choices, theme, sidebar, tray, start-page and Big Picture options, and
 * the last signed-in profile.
 */
namespace GalteNo.Storage.Entities;

internal sealed class AppConfigEntity
{
    public int Id { get; set; }
    public bool IsFirstRunCompleted { get; set; }
    public DateTime? LastContentSyncAtUtc { get; set; }
    public string? MyGamesFilter { get; set; }
    public string? MyGamesSort { get; set; }
    public string? MyGamesView { get; set; }
    /// <summary>
    /// The three Json columns hold serialised values as plain text, and parsing them is left to the
    /// code that reads them.
    /// </summary>
    public string? LibraryFoldersJson { get; set; }
    public string? DownloadAutomationJson { get; set; }
    public string? MyGamesStateJson { get; set; }
    public int? NextExternalContentId { get; set; }
    public string? ThemeMode { get; set; }
    public bool? SidebarPinned { get; set; }
    public bool? SidebarCollapsed { get; set; }
    public bool? CloseToTray { get; set; }
    public string? StartPage { get; set; }
    public string? BigPictureStart { get; set; }
    public bool? BigPictureSounds { get; set; }
    public bool? BigPictureWasActive { get; set; }
    public string? LastProfileName { get; set; }
    public string? LastProfileAvatarUrl { get; set; }
    public int? LastProfileUserId { get; set; }
}
