using System.IO.Compression;
using System.Text.Json;

namespace GalteNo.AppServices;

public sealed record UninstallPreview(string ContentTitle, bool ExecutableStillPresent, bool IsExternal = false);

public sealed record DeltaInfo(string From, string To, IReadOnlyList<string> Removed, IReadOnlyDictionary<string, string> Files);

/// <summary>The update between one version and the next, read off the two
/// folders on this machine. A delta holds the files that differ, plus its own
/// manifest: the removed paths and the per-file digests of the new build, so
/// the applied folder is checked against the digests the creating side
/// computed. Paths inside the delta use forward slashes.</summary>
public static class LauncherDelta
{
    /// <summary>The manifest inside the delta, skipped when the delta is
    /// applied so it does not land in the program folder.</summary>
    public const string InfoFile = ".delta.json";

    /// <summary>A zip holding the files the new build changed, and no more.
    /// The list matches path *and* digest, not path alone — files can keep
    /// their names across versions while their bodies change, so a path-only
    /// list would keep the old ones. Returns the number of changed files.</summary>
    public static int Create(string oldDirectory, string newDirectory, string zipPath, string from, string to)
    {
        var oldFiles = HashTree(oldDirectory);
        var newFiles = HashTree(newDirectory);

        // Paths are compared ordinally, so a file whose name only changes case counts as removed
        // and added, and it appears in both lists.
        var removed = oldFiles.Keys.Where(k => !newFiles.ContainsKey(k)).Order(StringComparer.Ordinal).ToList();
        // A path present in both trees counts as changed only when its digest differs, so
        // unchanged files never enter the zip.
        var changed = newFiles.Where(f => !oldFiles.TryGetValue(f.Key, out var was) || was != f.Value)
            .Select(f => f.Key).Order(StringComparer.Ordinal).ToList();

        // ZipArchiveMode.Create needs a fresh file, so an earlier delta at this path is removed
        // first.
        if (File.Exists(zipPath))
        {
            File.Delete(zipPath);
        }

        using (var zip = System.IO.Compression.ZipFile.Open(zipPath, System.IO.Compression.ZipArchiveMode.Create))
        {
            foreach (var file in changed)
            {
                // HashTree already yields forward slashes; the replace keeps entry names in the
                // zip's own separator whatever the key holds.
                zip.CreateEntryFromFile(Path.Combine(newDirectory, file), file.Replace('\\', '/'),
                    System.IO.Compression.CompressionLevel.Optimal);
            }

            using var entry = zip.CreateEntry(InfoFile, System.IO.Compression.CompressionLevel.Optimal).Open();
            // The manifest lists every file of the new build, not just the changed ones, so Apply
            // can check the whole tree and not only what it extracted.
            JsonSerializer.Serialize(entry, new DeltaInfo(from, to, removed, newFiles));
        }

        return changed.Count;
    }

    /// <summary>Applies a delta over the older build and returns null, or what
    /// went wrong. The manifest's source version is checked against the
    /// expected one first, so a delta built for another version is refused.
    /// Files listed as removed are deleted, changed files are extracted over
    /// the old ones, and no path may leave the program folder. Then the whole
    /// tree is matched against the manifest's digests.</summary>
    public static string? Apply(string directory, string zipPath, string expectedFrom)
    {
        using var zip = System.IO.Compression.ZipFile.OpenRead(zipPath);
        var info = zip.GetEntry(InfoFile);
        if (info is null)
        {
            return "The delta has no description.";
        }

        DeltaInfo? delta;
        using (var stream = info.Open())
        {
            delta = JsonSerializer.Deserialize<DeltaInfo>(stream);
        }
        // A manifest that deserializes to null is refused with the same message as a version
        // mismatch.
        if (delta is null || !string.Equals(delta.From, expectedFrom, StringComparison.Ordinal))
        {
            return "The delta is for another version.";
        }

        var root = Path.GetFullPath(directory);

        // Removals run before extraction, so a path both removed and shipped ends up with the
        // shipped file.
        foreach (var gone in delta.Removed)
        {
            var path = Path.GetFullPath(Path.Combine(directory, gone));
            // The separator is appended so a sibling folder sharing the prefix, such as "Game2"
            // beside "Game", fails the check. A path equal to the root itself also fails.
            if (!path.StartsWith(root + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
            {
                // Any removals already done before this point are not undone.
                return "The delta names a file outside the program folder.";
            }

            if (File.Exists(path))
            {
                File.Delete(path);
            }
        }

        foreach (var entry in zip.Entries)
        {
            // Entries ending in '/' are directory entries; the folders they name are created on
            // demand below.
            if (entry.FullName == InfoFile || entry.FullName.EndsWith('/'))
            {
                continue;
            }

            var target = Path.GetFullPath(Path.Combine(directory, entry.FullName));
            if (!target.StartsWith(root + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
            {
                return "The delta holds a file outside the program folder.";
            }

            // Extraction overwrites but does not create parent folders, so a file in a new
            // subfolder needs this first.
            Directory.CreateDirectory(Path.GetDirectoryName(target)!);
            entry.ExtractToFile(target, overwrite: true);
        }

        return Verify(directory, delta.Files);
    }

    /// <summary>The tree, as a forward-slashed relative path mapped to the
    /// lower-case SHA-256 of its bytes — the same form the manifest
    /// writes.</summary>
    public static Dictionary<string, string> HashTree(string directory)
    {
        var files = new Dictionary<string, string>(StringComparer.Ordinal);
        var root = Path.GetFullPath(directory);
        foreach (var file in Directory.EnumerateFiles(root, "*", SearchOption.AllDirectories))
        {
            files[Path.GetRelativePath(root, file).Replace('\\', '/')] = HashFile(file);
        }

        return files;
    }

    /// <summary>The first file the folder is missing or has wrong, or null
    /// when every listed file matches its digest.</summary>
    public static string? Verify(string directory, IReadOnlyDictionary<string, string> files)
    {
        foreach (var (relative, sha256) in files)
        {
            var file = Path.Combine(directory, relative);
            if (!File.Exists(file))
            {
                return "Missing after applying: " + relative;
            }

            // The case-insensitive match also accepts a manifest that stores its digests in upper
            // case.
            if (!string.Equals(HashFile(file), sha256, StringComparison.OrdinalIgnoreCase))
            {
                return "Differs after applying: " + relative;
            }
        }

        return null;
    }

    private static string HashFile(string path)
    {
        using var stream = File.OpenRead(path);
        // Lower case matches the form HashTree writes into the manifest.
        return Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(stream)).ToLowerInvariant();
    }
}

/// <summary>What a release ships with: where the package lives and the hash it
/// must reproduce, so the hash travels with the reference.
/// <see cref="Delta"/> adds an optional smaller package that updates from the
/// previous release.</summary>
public sealed record LauncherPackage(string Url, string Sha256, long Size, LauncherDeltaPackage? Delta = null);

/// <summary>The package that updates from version <see cref="From"/>, and what
/// it costs to fetch.</summary>
public sealed record LauncherDeltaPackage(string From, string Url, string Sha256, long Size);

/// <summary>One build on the channel: its number, date, notes and package.
/// <see cref="Channel"/> names the stream the build came from and defaults to
/// the stable stream.</summary>
public sealed record LauncherRelease(
    string Version,
    DateOnly Date,
    IReadOnlyList<string> Notes,
    LauncherPackage? Package,
    string Channel = "stable")
{
    /// <summary>
    /// Only "beta", in any letter case, counts; any other channel name reads as not beta.
    /// </summary>
    public bool IsBeta => string.Equals(Channel, "beta", StringComparison.OrdinalIgnoreCase);
}
