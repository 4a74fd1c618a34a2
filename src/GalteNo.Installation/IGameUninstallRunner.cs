using GalteNo.Common.Results;

namespace GalteNo.Installation;

public interface IGameUninstallRunner
{
    Task<Result<GameUninstallRunResult>> TryRunRegisteredUninstallerAsync(
        string installDirectory,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Returns the registry key path of an orphaned game-uninstall registration — one whose
    /// matching uninstaller executable is already missing from disk — or null if there is none.
    /// Read-only detection, kept separate from <see cref="TryDeleteOrphanedRegistryKeyAsync"/>
    /// (the actual deletion).
    /// </summary>
    string? FindOrphanedRegistryKeyPath(string installDirectory);
    /// <summary>
    /// Lets callers check for an uninstaller without running it.
    /// </summary>
    bool HasRegisteredUninstaller(string installDirectory);

    /// <summary>
    /// Takes a key path such as one from FindOrphanedRegistryKeyPath. Reports with a bool, not a
    /// Result.
    /// </summary>
    Task<bool> TryDeleteOrphanedRegistryKeyAsync(
        string registryKeyPath,
        CancellationToken cancellationToken = default);
}
