using GalteNo.Common.Results;
using Microsoft.Extensions.Logging;

namespace GalteNo.Installation;

/// <summary>
/// Finds the game's executable after an install. Candidates come from three places: Start-menu
/// shortcuts whose target lies in the install folder, the folder of the uninstaller the game
/// registered, and a scan of the install folder. Each is scored by how closely its name matches
/// the game's title (<see cref="TextSimilarity"/>); uninstallers, setups, redistributables and
/// crash reporters are never candidates. Only a confident best match is auto-selected.
/// </summary>
internal sealed class ExecutableDiscoveryService : IExecutableDiscoveryService
{
    /// <summary>The lowest score that is picked without asking the user.</summary>
    private const double ConfidentScore = 0.6;

    /// <summary>Subtracted per folder level below the install folder, so a root executable wins a tie.</summary>
    private const double DepthPenalty = 0.05;

    /// <summary>Added for a shortcut or registry source, which the installer itself pointed at.</summary>
    private const double SourceBonus = 0.2;

    private static readonly string[] ExcludedNames =
    [
        "unins*", "*setup*", "*install*", "*redist*", "*crash*", "*updater*",
    ];

    private readonly IRegisteredUninstallerLocator _uninstallers;
    private readonly ILogger<ExecutableDiscoveryService> _logger;

    public ExecutableDiscoveryService(IRegisteredUninstallerLocator uninstallers, ILogger<ExecutableDiscoveryService> logger)
    {
        _uninstallers = uninstallers;
        _logger = logger;
    }

    public Task<Result<ExecutableDiscoveryResult>> DiscoverAsync(
        string installDirectory,
        string contentTitle,
        string? alternateContentTitle = null,
        CancellationToken cancellationToken = default)
    {
        if (string.IsNullOrWhiteSpace(installDirectory) || !Directory.Exists(installDirectory))
        {
            return Task.FromResult(Result.Failure<ExecutableDiscoveryResult>(new Error(
                "ExecutableDiscovery.NoInstallDirectory", "پوشه‌ی نصب بازی پیدا نشد.")));
        }

        var root = Path.GetFullPath(installDirectory).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
        var titles = new[] { contentTitle, alternateContentTitle }.Where(t => !string.IsNullOrWhiteSpace(t)).Cast<string>().ToList();
        var byPath = new Dictionary<string, ExecutableCandidate>(StringComparer.OrdinalIgnoreCase);

        foreach (var (displayName, exePath) in StartMenuShortcutResolver.FindShortcutTargets(_logger))
        {
            if (IsUnder(exePath, root) && !IsExcluded(exePath))
            {
                var score = Math.Max(Similarity(displayName, titles), Similarity(Path.GetFileNameWithoutExtension(exePath), titles));
                Add(byPath, new ExecutableCandidate(Path.GetFullPath(exePath), score + SourceBonus, ExecutableDiscoverySource.StartMenuShortcut));
            }
        }

        var uninstallerFolder = OperatingSystem.IsWindows()
            ? Path.GetDirectoryName(_uninstallers.FindByInstallLocation(root).Uninstaller?.ExecutablePath ?? string.Empty)
            : null;
        if (!string.IsNullOrEmpty(uninstallerFolder) && Directory.Exists(uninstallerFolder))
        {
            foreach (var exePath in Directory.EnumerateFiles(uninstallerFolder, "*.exe", Options(recurse: false)).Where(p => !IsExcluded(p)))
            {
                var score = Similarity(Path.GetFileNameWithoutExtension(exePath), titles) - Depth(exePath, root) * DepthPenalty;
                Add(byPath, new ExecutableCandidate(Path.GetFullPath(exePath), score + SourceBonus, ExecutableDiscoverySource.RegistryUninstallKey));
            }
        }

        foreach (var exePath in Directory.EnumerateFiles(root, "*.exe", Options(recurse: true)).Where(p => !IsExcluded(p)))
        {
            cancellationToken.ThrowIfCancellationRequested();
            var score = Similarity(Path.GetFileNameWithoutExtension(exePath), titles) - Depth(exePath, root) * DepthPenalty;
            Add(byPath, new ExecutableCandidate(Path.GetFullPath(exePath), score, ExecutableDiscoverySource.FolderScan));
        }

        var candidates = byPath.Values.OrderByDescending(c => c.Score).ThenBy(c => c.ExecutablePath, StringComparer.OrdinalIgnoreCase).ToList();
        // A lone executable is the game whatever its name; otherwise only a confident best match.
        var best = candidates.FirstOrDefault();
        var autoSelected = candidates.Count == 1 || best?.Score >= ConfidentScore ? best : null;
        _logger.LogInformation("Executable discovery in {Directory}: {Count} candidate(s), selected {Selected}.",
            root, candidates.Count, autoSelected?.ExecutablePath ?? "none");
        return Task.FromResult(Result.Success(new ExecutableDiscoveryResult(autoSelected, candidates)));
    }

    /// <summary>Keeps the higher-scoring entry when two sources name the same file.</summary>
    private static void Add(Dictionary<string, ExecutableCandidate> byPath, ExecutableCandidate candidate)
    {
        if (!byPath.TryGetValue(candidate.ExecutablePath, out var existing) || existing.Score < candidate.Score)
        {
            byPath[candidate.ExecutablePath] = candidate;
        }
    }

    private static EnumerationOptions Options(bool recurse) =>
        new() { RecurseSubdirectories = recurse, IgnoreInaccessible = true, MatchCasing = MatchCasing.CaseInsensitive };

    private static double Similarity(string name, IReadOnlyList<string> titles) =>
        titles.Count == 0 ? 0 : titles.Max(title => TextSimilarity.Compute(name, title));

    private static bool IsExcluded(string exePath)
    {
        var name = Path.GetFileNameWithoutExtension(exePath);
        return ExcludedNames.Any(pattern => SimpleGlob.IsMatch(name, pattern));
    }

    private static int Depth(string path, string root) =>
        Path.GetRelativePath(root, Path.GetFullPath(path)).Count(c => c == Path.DirectorySeparatorChar);

    private static bool IsUnder(string path, string root) =>
        Path.GetFullPath(path).StartsWith(root + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase);
}
