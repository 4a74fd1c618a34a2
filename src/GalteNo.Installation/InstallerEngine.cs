using GalteNo.Common.Results;
using GalteNo.Installation.Adapters;
using Microsoft.Extensions.Logging;

namespace GalteNo.Installation;

/// <summary>
/// Hands the detected installer to the first adapter that supports its framework. The adapters
/// run it silently, through the elevated install host where they can.
/// </summary>
internal sealed class InstallerEngine : IInstallerEngine
{
    private readonly IReadOnlyList<IInstallerAdapter> _adapters;
    private readonly ILogger<InstallerEngine> _logger;

    public InstallerEngine(IEnumerable<IInstallerAdapter> adapters, ILogger<InstallerEngine> logger)
    {
        _adapters = adapters.ToList();
        _logger = logger;
    }

    public Task<Result<InstallOutcome>> InstallAsync(
        InstallerCandidate candidate,
        string targetInstallDirectory,
        string extractedDirectory,
        IProgress<string>? progress,
        CancellationToken cancellationToken = default)
    {
        var adapter = _adapters.FirstOrDefault(a => a.SupportedFrameworkTypes.Contains(candidate.FrameworkType));
        if (adapter is null)
        {
            return Task.FromResult(Result.Failure<InstallOutcome>(new Error(
                "Installer.UnknownFramework",
                "نصب خودکار برای این نوع فایل نصب پشتیبانی نمی‌شود؛ لطفاً به‌صورت دستی نصب کنید.")));
        }

        _logger.LogInformation("Installing {Path} ({FrameworkType}) into {Target} with {Adapter}.",
            candidate.ExecutablePath, candidate.FrameworkType, targetInstallDirectory, adapter.GetType().Name);
        return adapter.InstallAsync(candidate, targetInstallDirectory, extractedDirectory, progress, cancellationToken);
    }
}
