/*
 * Installs a detected candidate into a target directory, reporting text progress and returning the
 * outcome or a failure.
 */
using GalteNo.Common.Results;

namespace GalteNo.Installation;

public interface IInstallerEngine
{
    Task<Result<InstallOutcome>> InstallAsync(
        InstallerCandidate candidate,
        string targetInstallDirectory,
        string extractedDirectory,
        IProgress<string>? progress,
        CancellationToken cancellationToken = default);
}
