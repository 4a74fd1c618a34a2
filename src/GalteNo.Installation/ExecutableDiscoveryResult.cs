/*
 * Pairs the discovered candidate list with an optional automatically selected candidate.
 */
namespace GalteNo.Installation;

public sealed record ExecutableDiscoveryResult(
    ExecutableCandidate? AutoSelected,
    IReadOnlyList<ExecutableCandidate> Candidates);
