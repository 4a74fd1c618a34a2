/*
 * Describes one installer executable with its detected framework type and optional version.
 */
namespace GalteNo.Installation;

public sealed record InstallerCandidate(
    string ExecutablePath,
    InstallerFrameworkType FrameworkType,
    string? DetectedVersion);
