namespace GalteNo.Domain.Settings;

/// <summary>
/// The shared file layout: downloads, common installs and temporary files live under one root,
/// and every caller resolves that root through this type.
/// </summary>
public static class LorvedexAppsLayout
{
    /// <summary>
    /// Resolved once per process on first use, so the write probe runs at most once and every
    /// caller sees the same root.
    /// </summary>
    private static readonly System.Lazy<string> RootLazy = new(ResolveRoot);

    public static string Root => RootLazy.Value;

    public static string DownloadsFolder => System.IO.Path.Combine(Root, "Downloads");

    public static string CommonFolder => System.IO.Path.Combine(Root, "Common");

    public static string TempFolder => System.IO.Path.Combine(Root, "Temp");

    /// <summary>
    /// The per-user folder downloads used to go in. New installs default to
    /// <see cref="DownloadsFolder"/>; an existing install's settings may still carry this, and a
    /// default that nobody touched has to be recognisable as the old default rather than taken as
    /// a deliberate choice.
    /// </summary>
    public static string LegacyDownloadFolder => System.IO.Path.Combine(
        System.Environment.GetFolderPath(System.Environment.SpecialFolder.UserProfile),
        "Downloads", "GalteNo");

    /// <summary>Whether a saved download folder is the unmodified old default a
    /// migration may replace. Anything else was chosen by the user and is left alone.</summary>
    public static bool IsLegacyDefault(string? path)
        => !string.IsNullOrWhiteSpace(path)
           && string.Equals(path.TrimEnd('\\', '/'), LegacyDownloadFolder.TrimEnd('\\', '/'),
               System.StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Whether a path is under the shared root, checked by full-path ancestry.
    /// </summary>
    public static bool IsUnderRoot(string path)
    {
        if (string.IsNullOrWhiteSpace(path))
            return false;
        // The appended separator stops a sibling such as "LorvedexAppsOld" matching the root by
        // prefix, and the root folder itself does not count as under it.
        var root = Root.TrimEnd('\\', '/') + System.IO.Path.DirectorySeparatorChar;
        // GetFullPath resolves relative and ".." segments first and can throw on malformed paths,
        // which is not caught here.
        return System.IO.Path.GetFullPath(path)
            .StartsWith(root, System.StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Creates the shared folders, skipping any that cannot be created.
    /// </summary>
    public static void EnsureCreated()
    {
        // Each folder is tried on its own, so one failure does not skip the rest.
        foreach (var folder in new[] { DownloadsFolder, CommonFolder, TempFolder })
        {
            try
            {
                System.IO.Directory.CreateDirectory(folder);
            }
            catch (System.Exception ex) when (
                ex is System.IO.IOException or System.UnauthorizedAccessException)
            {
                // A folder we cannot create never stops the client from starting.
            }
        }
    }

    private static string ResolveRoot()
    {
        try
        {
            // ProcessPath can be null, which leaves both exe-based candidates null and goes
            // straight to the fallback.
            var exeDir = System.IO.Path.GetDirectoryName(System.Environment.ProcessPath);
            var driveRoot = string.IsNullOrEmpty(exeDir)
                ? null
                : System.IO.Path.GetPathRoot(exeDir);

            // A client run out of its own named folder resolves beside that folder, ahead of
            // the drive root.
            var toolsRoot = !string.IsNullOrEmpty(exeDir)
                            && string.Equals(System.IO.Path.GetFileName(exeDir.TrimEnd('\\', '/')),
                                "GalteNo", System.StringComparison.OrdinalIgnoreCase)
                ? System.IO.Path.GetDirectoryName(exeDir.TrimEnd('\\', '/'))
                : null;

            // toolsRoot wins over driveRoot, so a client in "X:\Tools\GalteNo" uses
            // "X:\Tools\LorvedexApps".
            if (!string.IsNullOrEmpty(toolsRoot) || !string.IsNullOrEmpty(driveRoot))
            {
                var candidate = System.IO.Path.Combine(toolsRoot ?? driveRoot!, "LorvedexApps");
                System.IO.Directory.CreateDirectory(candidate);
                // Creating and deleting a file proves the folder is writable, not just present; a
                // failure here falls through to LocalAppData.
                var probe = System.IO.Path.Combine(candidate, ".write-test");
                System.IO.File.WriteAllText(probe, string.Empty);
                System.IO.File.Delete(probe);
                return candidate;
            }
        }
        catch (System.Exception ex) when (
            ex is System.IO.IOException or System.UnauthorizedAccessException
                or System.ArgumentException or System.NotSupportedException)
        {
        }

        // Fall back to LocalAppData rather than leaving the client without any storage path.
        return System.IO.Path.Combine(
            System.Environment.GetFolderPath(System.Environment.SpecialFolder.LocalApplicationData),
            "LorvedexApps");
    }
}
