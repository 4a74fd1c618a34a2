namespace GalteNo.AppServices;

/// <summary>
/// Filters for the My Games list; Hidden games appear only under Hidden.
/// </summary>
public enum MyGamesFilter
{
    All,
    Installed,

    /// <summary>Downloaded for at least one part, not installed.</summary>
    DownloadedNotInstalled,
    Downloading,
    Favorites,

    /// <summary>Installed, and the site's box list has moved on from what you have.</summary>
    NeedsUpdate,
    /// <summary>
    /// Owned games with no recorded play session.
    /// </summary>
    NeverPlayed,

    /// <summary>Install record exists but the main executable doesn't.</summary>
    MissingFile,

    /// <summary>Discovered from an external library scan, not installed via Nav.Apps.</summary>
    External,

    /// <summary>Hidden via local overlay; only shown when explicitly asked for.</summary>
    Hidden,

    /// <summary>On the signed-in site account's library (from SiteLibraryService, not local membership).</summary>
    InAccount,
}
