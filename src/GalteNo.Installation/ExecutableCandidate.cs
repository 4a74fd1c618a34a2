/*
 * Carries one discovered executable path with its score and discovery source.
 */
namespace GalteNo.Installation;

public sealed record ExecutableCandidate(
    string ExecutablePath,
    double Score,
    ExecutableDiscoverySource Source);
