namespace GalteNo.Installation;

/// <summary>
/// Estimated space, in MB, that a <see cref="DiskSpaceScenario"/> needs on the target drive.
/// </summary>
public sealed record DiskSpaceRequirement(
    double RequiredMb,
    double EstimatedExtractedMb,
    double EstimatedFinalInstalledMb);
