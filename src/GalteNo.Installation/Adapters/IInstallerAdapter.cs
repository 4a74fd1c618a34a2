/*
 * Contract each installer adapter fulfils: it declares the framework types it handles and runs an
 * install for a candidate, returning a result-wrapped outcome.
 */
using GalteNo.Common.Results;

namespace GalteNo.Installation.Adapters;

public interface IInstallerAdapter
{
    IReadOnlyList<InstallerFrameworkType> SupportedFrameworkTypes { get; }

    Task<Result<InstallOutcome>> InstallAsync(
        InstallerCandidate candidate,
        string targetInstallDirectory,
        string extractedDirectory,
        IProgress<string>? progress,
        CancellationToken cancellationToken);
}
