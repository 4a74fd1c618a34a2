namespace GalteNo.AppServices;
using GalteNo.Domain.Installation;

/// <summary>One entry in the user's library: an installed game (if any) plus its underlying content.</summary>
public sealed record LibraryItem(
    int ContentId,
    string ContentTitle,
    string? CoverImageUrl,
    int CompletedPartsCount,
    long TotalSizeBytes,
    DateTime LastDownloadedAtUtc,
    string ContentFolderPath,
    bool IsFavorite,
    InstalledGame? InstalledGame = null,
    Guid? ReadyForManualInstallOperationId = null,
    string? EnglishTitle = null,
    string? PersianTitle = null,
    string? DownloadedBoxTitle = null,
    IReadOnlyList<string>? DownloadedBoxTitles = null,
    int? ReleaseYear = null);

/// <summary>
/// Pure, deterministic rules shared by the relocation feature and the library's location detection.
/// Kept free of I/O and framework dependencies so they can be unit tested in isolation.
/// </summary>
public static class LibraryPathLogic
{
    /// <summary>Normalizes a path for reliable comparison: absolute, trailing separator removed.</summary>
    public static string Normalize(string path)
    {
        var full = Path.GetFullPath(path.Trim());
        var root = Path.GetPathRoot(full);
        // A path no longer than its root is the root itself, for example C:\, and trimming would
        // turn it into C:, which is drive-relative on Windows.
        if (full.Length <= (root?.Length ?? 0))
        {
            return full; // drive roots keep their trailing separator
        }
        return full.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
    }

    /// <summary>True when <paramref name="path"/> is <paramref name="folder"/> itself or underneath it.</summary>
    public static bool IsInside(string folder, string path)
    {
        var normalizedFolder = Normalize(folder);
        var normalizedPath = Normalize(path);
        // Comparison ignores case on every platform.
        if (normalizedPath.Equals(normalizedFolder, StringComparison.OrdinalIgnoreCase))
        {
            return true;
        }
        // The separator is appended so a sibling sharing a prefix is not counted as inside:
        // C:\Games2 must not match folder C:\Games. A drive root already ends with one, so nothing
        // is added.
        var prefix = normalizedFolder.EndsWith(Path.DirectorySeparatorChar)
            ? normalizedFolder
            : normalizedFolder + Path.DirectorySeparatorChar;
        return normalizedPath.StartsWith(prefix, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>True when the two folders are the same or one contains the other.</summary>
    public static bool Overlap(string a, string b) => IsInside(a, b) || IsInside(b, a);

    /// <summary>
    /// Maps an <c>InstallPath</c> that lived under <paramref name="oldRoot"/> to the equivalent path under
    /// <paramref name="newRoot"/>, preserving the relative part beneath the old root.
    /// </summary>
    public static string? Rewrite(string path, string oldRoot, string newRoot)
    {
        // Paths outside the old root yield null so callers can leave them unchanged.
        if (!IsInside(oldRoot, path))
        {
            return null;
        }
        // GetRelativePath on two normalized paths yields "." when path equals oldRoot; that case
        // maps straight to the new root so no "." segment is appended. Example: oldRoot C:\Games,
        // path C:\Games\Foo\bin gives Foo\bin, then D:\Lib\Foo\bin.
        var relative = Path.GetRelativePath(Normalize(oldRoot), Normalize(path));
        return relative == "." ? Normalize(newRoot) : Path.Combine(Normalize(newRoot), relative);
    }

    /// <summary>Final on-disk location for <paramref name="installPath"/> once relocated to <paramref name="destinationLibrary"/>.</summary>
    public static string Destination(string installPath, string destinationLibrary)
        => Path.Combine(Normalize(destinationLibrary), Path.GetFileName(Normalize(installPath)));
}

/// <summary>
/// Recognizes the site's library page among the addresses shown in the embedded site window.
/// </summary>
public static class LibraryRedirect
{
    /// <summary>True when <paramref name="uri"/> is this site's library page (and nothing else) —
    /// same origin, path <c>/library</c> or <c>/dashboard/library</c>, regardless of query/hash.</summary>
    public static bool IsLibraryPage(string? uri, string websiteBaseUrl)
    {
        // Null, empty or relative addresses fail TryCreate, and so does a malformed base URL; both
        // count as not the library page.
        if (!Uri.TryCreate(uri, UriKind.Absolute, out var target)
            || !Uri.TryCreate(websiteBaseUrl, UriKind.Absolute, out var site))
        {
            return false;
        }
        if (!string.Equals(target.Scheme, site.Scheme, StringComparison.OrdinalIgnoreCase)
            || !string.Equals(target.Host, site.Host, StringComparison.OrdinalIgnoreCase)
            || target.Port != site.Port)
        {
            return false;
        }
        // Trailing slashes are dropped so /library/ matches too; AbsolutePath excludes query and
        // fragment, so those never affect the result.
        var path = target.AbsolutePath.TrimEnd('/');
        return path.Equals("/library", StringComparison.OrdinalIgnoreCase)
               || path.Equals("/dashboard/library", StringComparison.OrdinalIgnoreCase);
    }
}
