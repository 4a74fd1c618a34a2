using System.Collections.Generic;

namespace GalteNo.AppServices;

/// <summary>The rule for choosing a start page, kept where it can be pinned
/// without a window.</summary>
public static class LauncherPreferencesLogic
{
    /// <summary>The pages the launcher can start on.</summary>
    public static readonly IReadOnlyList<string> StartPages = ["Home", "Dashboard", "InstalledGames"];

    /// <summary>Returns the stored page when it is one of
    /// <see cref="StartPages"/>, and "Home" otherwise.</summary>
    public static string NormalizeStartPage(string? stored) =>
        stored is not null && StartPages.Contains(stored, StringComparer.Ordinal) ? stored : "Home";
}
