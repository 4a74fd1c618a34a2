using System.Diagnostics;
using GalteNo.Common.Results;
using Microsoft.Extensions.Logging;

namespace GalteNo.Installation;

/// <summary>
/// Finds the installer in an extracted folder (or a mounted disc image) and names its framework:
/// an executable carrying Inno Setup's signature, an <c>.msi</c> package, or a setup/install
/// executable for the generic fallback. The shallowest folder level that holds a candidate wins,
/// and prerequisite bootstrappers (vcredist, DirectX) are never taken for the game's installer.
/// </summary>
internal sealed class InstallerDetectionService : IInstallerDetectionService
{
    private readonly ILogger<InstallerDetectionService> _logger;

    public InstallerDetectionService(ILogger<InstallerDetectionService> logger) => _logger = logger;

    public Task<Result<InstallerCandidate>> DetectAsync(string extractedDirectory, CancellationToken cancellationToken = default)
    {
        if (string.IsNullOrWhiteSpace(extractedDirectory) || !Directory.Exists(extractedDirectory))
        {
            return Task.FromResult(NotFound());
        }

        var options = new EnumerationOptions { RecurseSubdirectories = true, IgnoreInaccessible = true, MatchCasing = MatchCasing.CaseInsensitive };
        var root = Path.GetFullPath(extractedDirectory);
        var levels = Directory.EnumerateFiles(root, "*", options)
            .Where(path => Path.GetExtension(path).Equals(".exe", StringComparison.OrdinalIgnoreCase)
                || Path.GetExtension(path).Equals(".msi", StringComparison.OrdinalIgnoreCase))
            .Where(path => PrerequisiteWatcherService.Classify(Path.GetFileNameWithoutExtension(path)) is null)
            .GroupBy(path => Path.GetRelativePath(root, path).Count(c => c == Path.DirectorySeparatorChar))
            .OrderBy(level => level.Key);

        foreach (var level in levels)
        {
            cancellationToken.ThrowIfCancellationRequested();
            var files = level.OrderBy(path => path, StringComparer.OrdinalIgnoreCase).ToList();
            var candidate = FindInno(files)
                ?? files.Where(IsMsi).Select(path => new InstallerCandidate(path, InstallerFrameworkType.Msi, null)).FirstOrDefault()
                ?? files.Where(IsSetupNamed).Select(path => new InstallerCandidate(path, InstallerFrameworkType.GenericExe, ReadVersion(path))).FirstOrDefault();
            if (candidate is not null)
            {
                _logger.LogInformation("Detected {FrameworkType} installer {Path}.", candidate.FrameworkType, candidate.ExecutablePath);
                return Task.FromResult(Result.Success(candidate));
            }
        }

        return Task.FromResult(NotFound());
    }

    private static InstallerCandidate? FindInno(IEnumerable<string> files)
    {
        foreach (var path in files.Where(path => !IsMsi(path)))
        {
            var info = TryGetVersionInfo(path);
            if (info is not null && InnoSetupSignature.Matches(info))
            {
                return new InstallerCandidate(path, InstallerFrameworkType.InnoSetup, NullIfEmpty(info.ProductVersion));
            }
        }

        return null;
    }

    private static bool IsMsi(string path) => Path.GetExtension(path).Equals(".msi", StringComparison.OrdinalIgnoreCase);

    private static bool IsSetupNamed(string path)
    {
        var name = Path.GetFileNameWithoutExtension(path);
        return !IsMsi(path)
            && (name.Contains("setup", StringComparison.OrdinalIgnoreCase) || name.Contains("install", StringComparison.OrdinalIgnoreCase));
    }

    private static string? ReadVersion(string path) => NullIfEmpty(TryGetVersionInfo(path)?.ProductVersion);

    private static FileVersionInfo? TryGetVersionInfo(string path)
    {
        try
        {
            return FileVersionInfo.GetVersionInfo(path);
        }
        catch (Exception ex) when (ex is FileNotFoundException or IOException or BadImageFormatException or System.ComponentModel.Win32Exception)
        {
            return null;
        }
    }

    private static string? NullIfEmpty(string? value) => string.IsNullOrWhiteSpace(value) ? null : value;

    /// <summary>No installer is a success with no candidate: the caller then tries the disc images beside it.</summary>
    private static Result<InstallerCandidate> NotFound() => Result.Success<InstallerCandidate>(null!);
}
