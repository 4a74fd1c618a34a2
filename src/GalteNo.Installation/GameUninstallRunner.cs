using System.Diagnostics;
using GalteNo.Common.Results;
using Microsoft.Extensions.Logging;

namespace GalteNo.Installation;

/// <summary>
/// Runs the uninstaller a game registered in "Apps &amp; features": an Inno-style uninstaller
/// silently, or <c>msiexec /x</c> for an MSI product. When there is none, the caller deletes the
/// folder itself and gets back the key of any record left without a usable uninstaller.
/// </summary>
internal sealed class GameUninstallRunner : IGameUninstallRunner
{
    private static readonly int[] SuccessExitCodes = [0, 3010];

    private readonly IRegisteredUninstallerLocator _locator;
    private readonly ILogger<GameUninstallRunner> _logger;

    public GameUninstallRunner(IRegisteredUninstallerLocator locator, ILogger<GameUninstallRunner> logger)
    {
        _locator = locator;
        _logger = logger;
    }

    public async Task<Result<GameUninstallRunResult>> TryRunRegisteredUninstallerAsync(string installDirectory, CancellationToken cancellationToken = default)
    {
        var lookup = _locator.FindByInstallLocation(installDirectory);
        if (lookup.Uninstaller is not { } uninstaller)
        {
            return Result.Success(new GameUninstallRunResult(GameUninstallRunOutcome.NoRegisteredUninstallerFound, lookup.UnclassifiedKeyPath));
        }

        var startInfo = new ProcessStartInfo { UseShellExecute = false, CreateNoWindow = true };
        string[] arguments;
        if (uninstaller.Kind == RegisteredUninstallerKind.Msi)
        {
            startInfo.FileName = "msiexec.exe";
            arguments = ["/x", uninstaller.ProductCode!, "/qn", "/norestart"];
        }
        else
        {
            startInfo.FileName = uninstaller.ExecutablePath!;
            arguments = ["/VERYSILENT", "/SUPPRESSMSGBOXES", "/NORESTART"];
        }

        foreach (var argument in arguments)
        {
            startInfo.ArgumentList.Add(argument);
        }

        _logger.LogInformation("Running the registered uninstaller of {DisplayName}: {FileName} {Arguments}.",
            uninstaller.DisplayName, startInfo.FileName, string.Join(' ', arguments));
        int exitCode;
        try
        {
            using var process = ElevatedProcess.Start(startInfo);
            await process.WaitForExitAsync(cancellationToken).ConfigureAwait(false);
            exitCode = process.ExitCode;
        }
        catch (Exception ex) when (ex is System.ComponentModel.Win32Exception or InvalidOperationException)
        {
            _logger.LogError(ex, "The uninstaller of {DisplayName} could not be started ({ExceptionType}).", uninstaller.DisplayName, ex.GetType().Name);
            return Result.Failure<GameUninstallRunResult>(new Error("Uninstall.LaunchFailed", "اجرای حذف‌کننده‌ی بازی ممکن نشد: " + ex.Message));
        }

        if (Array.IndexOf(SuccessExitCodes, exitCode) < 0)
        {
            _logger.LogError("The uninstaller of {DisplayName} exited with code {ExitCode}.", uninstaller.DisplayName, exitCode);
            return Result.Failure<GameUninstallRunResult>(new Error("Uninstall.ExitCodeFailure", $"حذف بازی با کد خروج {exitCode} پایان یافت."));
        }

        return Result.Success(new GameUninstallRunResult(GameUninstallRunOutcome.RanSuccessfully));
    }

    public string? FindOrphanedRegistryKeyPath(string installDirectory) =>
        _locator.FindByInstallLocation(installDirectory).UnclassifiedKeyPath;

    public bool HasRegisteredUninstaller(string installDirectory) =>
        _locator.FindByInstallLocation(installDirectory).Uninstaller is not null;

    /// <summary>
    /// Deletes the HKLM key with <c>reg.exe</c> under its own elevation prompt; a declined prompt
    /// or a failed delete returns false.
    /// </summary>
    public async Task<bool> TryDeleteOrphanedRegistryKeyAsync(string registryKeyPath, CancellationToken cancellationToken = default)
    {
        try
        {
            using var process = Process.Start(new ProcessStartInfo("reg.exe", $"delete \"HKLM\\{registryKeyPath}\" /f")
            {
                UseShellExecute = true,
                Verb = "runas",
                WindowStyle = ProcessWindowStyle.Hidden,
            });
            if (process is null)
            {
                return false;
            }

            await process.WaitForExitAsync(cancellationToken).ConfigureAwait(false);
            return process.ExitCode == 0;
        }
        catch (System.ComponentModel.Win32Exception ex)
        {
            _logger.LogWarning(ex, "reg.exe could not be run elevated for {Path} (error {Code}).", registryKeyPath, ex.NativeErrorCode);
            return false;
        }
    }
}
