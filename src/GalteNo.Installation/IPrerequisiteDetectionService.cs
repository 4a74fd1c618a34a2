using GalteNo.Common.Results;

namespace GalteNo.Installation;

public interface IPrerequisiteDetectionService
{
    /// <summary>
    /// The x86 and x64 redistributables are checked separately, since a 64-bit system can need
    /// both.
    /// </summary>
    bool IsVcRedistX86Installed();

    bool IsVcRedistX64Installed();

    bool IsDirectXRuntimeInstalled();

    PrerequisiteStatus GetStatus();

    /// <summary>
    /// Runs whichever prerequisite installer(s) (if any) are still missing and reports their
    /// progress through the progress channel.
    /// </summary>
    Task<Result> InstallMissingAsync(IProgress<string>? progress = null, CancellationToken cancellationToken = default);
}
