/*
 * Finds the installer candidate inside an extracted directory, returned as a result.
 */
using GalteNo.Common.Results;

namespace GalteNo.Installation;

public interface IInstallerDetectionService
{
    Task<Result<InstallerCandidate>> DetectAsync(
        string extractedDirectory,
        CancellationToken cancellationToken = default);
}
