using Microsoft.Extensions.Logging;
using GalteNo.Common.Results;

namespace GalteNo.Installation.Adapters;

/// <summary>
/// Last-resort adapter, matched last so it only sees installers that none of the recognised
/// frameworks claimed. Deliberately does not launch anything — silently running an unrecognised
/// executable could inflict whatever it requests, so such files are routed to the manual
/// installation guide instead.
/// </summary>
internal sealed class GenericFallbackInstallerAdapter : IInstallerAdapter
{
    private readonly ILogger<GenericFallbackInstallerAdapter> _logger;

    /// <summary>
    /// Nsis is listed here too, so NSIS installers are never launched and always go to the manual
    /// guide.
    /// </summary>
    public IReadOnlyList<InstallerFrameworkType> SupportedFrameworkTypes { get; } =
    [
        InstallerFrameworkType.Unknown,
        InstallerFrameworkType.GenericExe,
        InstallerFrameworkType.Nsis,
    ];

    public GenericFallbackInstallerAdapter(ILogger<GenericFallbackInstallerAdapter> logger)
    {
        _logger = logger;
    }

    public Task<Result<InstallOutcome>> InstallAsync(
        InstallerCandidate candidate,
        string targetInstallDirectory,
        string extractedDirectory,
        IProgress<string>? progress,
        CancellationToken cancellationToken)
    {
        _logger.LogInformation(
            "Refusing to silently launch unknown-framework installer {Path} ({FrameworkType}) — " +
            "falling straight to manual installation fallback.",
            candidate.ExecutablePath, candidate.FrameworkType);

        // Always a failure, and nothing is awaited, so a completed task is returned. Callers get
        // this error code instead of an exit code.
        return Task.FromResult(Result.Failure<InstallOutcome>(new Error(
            "Installer.UnknownFramework",
            "نصب خودکار برای این نوع فایل نصب پشتیبانی نمی‌شود؛ لطفاً به‌صورت دستی نصب کنید.")));
    }
}
