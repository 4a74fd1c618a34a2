/*
 * Keeps process-wide maps from an extracted installer folder to its root process id and to a muted
 * flag, keyed by a normalised full path so different spellings of one folder share an entry.
 * Unregister clears a folder from both maps. ShortcutSnapshot holds a path set that only this
 * assembly can create.
 */
using System.Collections.Concurrent;
using System.IO;

namespace GalteNo.Installation;

internal static class InstallerProcessRegistry
{
    private static readonly ConcurrentDictionary<string, int> Roots =
        new(StringComparer.OrdinalIgnoreCase);

    private static readonly ConcurrentDictionary<string, bool> Muted =
        new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// For example "C:\Games\X\" and "c:\games\x" map to one entry, since trailing separators are
    /// trimmed and the maps ignore case.
    /// </summary>
    private static string Key(string folder) => Path.GetFullPath(folder).TrimEnd('\\', '/');

    public static void Register(string extractedDirectory, int rootProcessId) =>
        Roots[Key(extractedDirectory)] = rootProcessId;

    public static void Unregister(string extractedDirectory)
    {
        Roots.TryRemove(Key(extractedDirectory), out _);
        Muted.TryRemove(Key(extractedDirectory), out _);
    }

    public static bool TryGetRoot(string extractedDirectory, out int rootProcessId) =>
        Roots.TryGetValue(Key(extractedDirectory), out rootProcessId);

    /// <summary>
    /// A folder never set, or already unregistered, reads as not muted.
    /// </summary>
    public static bool IsMuted(string extractedDirectory) =>
        Muted.TryGetValue(Key(extractedDirectory), out var muted) && muted;

    public static void SetMuted(string extractedDirectory, bool muted) =>
        Muted[Key(extractedDirectory)] = muted;
}

public sealed class ShortcutSnapshot
{
    internal ShortcutSnapshot(HashSet<string> paths) => Paths = paths;

    internal HashSet<string> Paths { get; }
}
