/*
 * Installs an MSI package silently by starting msiexec and handing the process setup to a shared
 * runner. InstallAsync builds the command line from the candidate's package path and the target
 * directory, then passes it, with an "MSI" label, the extraction directory and both watcher
 * services, to SilentInstallRunner.RunAsync, whose task is returned as the install outcome.
 */
using System.Diagnostics;
using Microsoft.Extensions.Logging;
using GalteNo.Common.Results;

namespace GalteNo.Installation.Adapters;

internal sealed class MsiInstallerAdapter : IInstallerAdapter
{
    private readonly IPrerequisiteWatcherService _prerequisiteWatcherService;
    private readonly IBrowserWatcherService _browserWatcherService;
    private readonly ILogger<MsiInstallerAdapter> _logger;

    public IReadOnlyList<InstallerFrameworkType> SupportedFrameworkTypes { get; } =
        [InstallerFrameworkType.Msi];

    public MsiInstallerAdapter(
        IPrerequisiteWatcherService prerequisiteWatcherService,
        IBrowserWatcherService browserWatcherService,
        ILogger<MsiInstallerAdapter> logger)
    {
        _prerequisiteWatcherService = prerequisiteWatcherService;
        _browserWatcherService = browserWatcherService;
        _logger = logger;
    }

    public Task<Result<InstallOutcome>> InstallAsync(
        InstallerCandidate candidate,
        string targetInstallDirectory,
        string extractedDirectory,
        IProgress<string>? progress,
        CancellationToken cancellationToken)
    {
        // Shell execution is off so the entries in ArgumentList are passed straight to msiexec,
        // and no console window is shown.
        var startInfo = new ProcessStartInfo
        {
            FileName = "msiexec.exe",
            UseShellExecute = false,
            CreateNoWindow = true,
        };

        // .NET quotes each entry separately, so a package path with spaces stays one argument; /i
        // requests an install and /qn suppresses all installer UI.
        startInfo.ArgumentList.Add("/i");
        startInfo.ArgumentList.Add(candidate.ExecutablePath);
        startInfo.ArgumentList.Add("/qn");
        startInfo.ArgumentList.Add($"TARGETDIR={targetInstallDirectory}");

        // The runner's task is returned without awaiting, so its result, failures and cancellation
        // reach the caller unchanged.
        return SilentInstallRunner.RunAsync(
            startInfo, candidate.ExecutablePath, "MSI", extractedDirectory,
            targetInstallDirectory, _prerequisiteWatcherService, _browserWatcherService,
            _logger, progress, cancellationToken);
    }
}
