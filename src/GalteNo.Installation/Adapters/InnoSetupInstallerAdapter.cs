/*
 * Builds a hidden, silent Inno Setup command line for the detected installer and passes it to
 * SilentInstallRunner with both watchers, so launching, waiting and exit-code mapping all happen
 * there.
 */
using System.Diagnostics;
using Microsoft.Extensions.Logging;
using GalteNo.Common.Results;

namespace GalteNo.Installation.Adapters;

internal sealed class InnoSetupInstallerAdapter : IInstallerAdapter
{
    private readonly IPrerequisiteWatcherService _prerequisiteWatcherService;
    private readonly IBrowserWatcherService _browserWatcherService;
    private readonly ILogger<InnoSetupInstallerAdapter> _logger;

    public IReadOnlyList<InstallerFrameworkType> SupportedFrameworkTypes { get; } =
        [InstallerFrameworkType.InnoSetup];

    public InnoSetupInstallerAdapter(
        IPrerequisiteWatcherService prerequisiteWatcherService,
        IBrowserWatcherService browserWatcherService,
        ILogger<InnoSetupInstallerAdapter> logger)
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
        // CreateNoWindow only takes effect because UseShellExecute is false, so the installer
        // starts without a console window.
        var startInfo = new ProcessStartInfo
        {
            FileName = candidate.ExecutablePath,
            UseShellExecute = false,
            CreateNoWindow = true,
        };

        // Inno Setup switches: no wizard or progress window, message boxes answered with their
        // defaults, and no automatic reboot.
        startInfo.ArgumentList.Add("/VERYSILENT");
        startInfo.ArgumentList.Add("/SUPPRESSMSGBOXES");
        startInfo.ArgumentList.Add("/NORESTART");
        // Each ArgumentList entry is quoted as one argument, so a target such as C:\Games\My Game
        // reaches the installer as one /DIR value.
        startInfo.ArgumentList.Add($"/DIR={targetInstallDirectory}");

        // The installer path doubles as the completion-tracking path, so the runner also waits on
        // processes sharing its file name.
        return SilentInstallRunner.RunAsync(
            startInfo, candidate.ExecutablePath, "Inno Setup", extractedDirectory,
            targetInstallDirectory, _prerequisiteWatcherService, _browserWatcherService,
            _logger, progress, cancellationToken);
    }
}
