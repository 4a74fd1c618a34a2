/*
 * Reports an uninstall run's outcome, optionally with a registry key path left behind.
 */
namespace GalteNo.Installation;

public sealed record GameUninstallRunResult(
    GameUninstallRunOutcome Outcome,
    string? OrphanedRegistryKeyPath = null);
