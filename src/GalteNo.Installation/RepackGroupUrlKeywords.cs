namespace GalteNo.Installation;

/// <summary>
/// Lowercase substrings that mark a game URL as belonging to a repack group (FitGirl Repacks,
/// ElAmigos, DODI and others). A URL that contains any of these is someone else's repacking
/// operation, which this client does not support. See
/// <see cref="GalteNo.Common.Constants.ApplicationErrorMessages.RepackSourceNotSupported"/>.
/// </summary>
internal static class RepackGroupUrlKeywords
{
    /// <summary>
    /// Entries stay lowercase, as the type states. Each one matches as a substring anywhere in the
    /// URL, not as a whole word.
    /// </summary>
    public static readonly string[] Keywords =
    [
        "fitgirl",
        "elamigos",
        "dodi",
        "razor",
        "rune",
        "gog",
        "skidrow",
        "codex",
        "cpy",
        "plaza",
        "reloaded",
        "prophet",
        "hoodlum",
        "empress",
        "xatab",
        "corepack",
        "masquerade",
        "ali213",
        "ovagames",
        "igg-games",
        "igggames",
        "steamunlocked",
        "tinyiso",
        "repack",
    ];
}
