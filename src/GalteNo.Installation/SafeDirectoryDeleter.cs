using Microsoft.Extensions.Logging;

namespace GalteNo.Installation;

/// <summary>
/// Central refusal to recursively delete a directory that can't be a real game or download
/// folder.
/// </summary>
/// <remarks>
/// Two cases are refused before any recursive delete runs:
/// <list type="bullet">
///   <item><description>
///     <b>Drive root</b>: a path that normalizes to a drive's root directory (<c>C:\</c>,
///     <c>D:\</c>, ...) is never a legitimate game or download folder. The path is normalized
///     before the comparison, at the only point where the final
///     <c>Directory.Delete(..., recursive: true)</c> actually runs.
///   </description></item>
///   <item><description>
///     <b>Too shallow</b>: a directory directly under a drive's root (<c>D:\Games</c>) is
///     refused outright. It is almost certainly a user-created umbrella folder that the client
///     has no business purging recursively.
///   </description></item>
/// </list>
/// </remarks>
public static class SafeDirectoryDeleter
{
    /// <summary>
    /// Recursively deletes <paramref name="path"/>, but only when it is neither a drive root
    /// nor directly under one. When the path is unsafe or can't be deleted, this returns false
    /// and logs instead of throwing, so a caller can fall through to its next attempt.
    /// </summary>
    public static bool TryDeleteRecursive(string path, ILogger logger)
    {
        // A blank path returns false without logging.
        if (string.IsNullOrWhiteSpace(path))
        {
            return false;
        }

        string normalized;
        try
        {
            normalized = Path.GetFullPath(path);
        }
        catch (Exception ex) when (ex is ArgumentException or NotSupportedException or PathTooLongException)
        {
            logger.LogWarning(ex, "Could not resolve {Path} to a full path ({ExceptionType}) — refusing to delete.", path, ex.GetType().Name);
            return false;
        }

        // A directory that doesn't exist counts as deleted, so a repeated cleanup still reports
        // success.
        if (!Directory.Exists(normalized))
        {
            return true;
        }

        // For "D:\Games\X" the root is "D:\", trimmed to "D:". Trimming both sides lets "D:\" and
        // "D:" compare equal.
        var root = Path.GetPathRoot(normalized);
        var normalizedTrimmed = normalized.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
        var rootTrimmed = root?.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);

        // An empty root means the path has no root, and such a path is refused as well.
        if (string.IsNullOrEmpty(rootTrimmed) || string.Equals(normalizedTrimmed, rootTrimmed, StringComparison.OrdinalIgnoreCase))
        {
            logger.LogError("Refusing to recursively delete {Path} — it resolves to a drive root, which is never a legitimate game/download folder.", normalized);
            return false;
        }

        // "D:\Games" has parent "D:\", which trims to "D:" and equals the root, so it is refused.
        // "D:\Games\X" has parent "D:\Games" and passes.
        var parent = Directory.GetParent(normalized);
        var parentTrimmed = parent?.FullName.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
        if (parent is null || string.Equals(parentTrimmed, rootTrimmed, StringComparison.OrdinalIgnoreCase))
        {
            logger.LogError("Refusing to recursively delete {Path} — it sits directly under a drive root, too shallow to safely trust as a game/download folder.", normalized);
            return false;
        }

        try
        {
            // A file in use or marked read-only makes this throw part-way. What was already
            // removed stays removed, and false is returned.
            Directory.Delete(normalized, recursive: true);
            return true;
        }
        catch (Exception ex)
        {
            logger.LogWarning(ex, "Could not fully delete {Path} ({ExceptionType}): {Message}", normalized, ex.GetType().Name, ex.Message);
            return false;
        }
    }
}
