/*
 * Holds an immutable snapshot of one game's state as a positional record, whose trailing
 * parameters default to false or null, plus one flag derived from the others.
 */
namespace GalteNo.AppServices;

public sealed record GameFacts(
    int ContentId,
    string Title,
    bool IsRunning,
    bool IsInstalled,
    bool ExecutableMissing,
    bool IsInstalling,
    bool ReadyToInstall,
    bool IsDownloaded,
    bool IsDownloading,
    bool IsFavorite,
    long SizeBytes,
    DateTime DownloadedAtUtc,
    DateTime? LastPlayedUtc,
    long PlayedSeconds,
    bool IsExternal = false,
    string? AlternateTitle = null,
    bool IsHidden = false,
    bool UpdateAvailable = false,
    DateTime? InstalledAtUtc = null,
    int? ReleaseYear = null,
    bool InSiteLibrary = false,
    IReadOnlyList<string>? Genres = null)
{

    /// <summary>
    /// True only when InSiteLibrary is set and no local install or download state is; for example,
    /// InSiteLibrary with IsDownloading gives false.
    /// </summary>
    public bool IsAccountOnly => InSiteLibrary && !IsInstalled && !IsDownloaded && !IsDownloading && !IsInstalling && !ReadyToInstall;
}
