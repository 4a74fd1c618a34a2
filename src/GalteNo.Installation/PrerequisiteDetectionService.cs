using System.Diagnostics;
using GalteNo.Common.Results;
using Microsoft.Extensions.Logging;
using Microsoft.Win32;

namespace GalteNo.Installation;

/// <summary>
/// Detects the game prerequisites: Visual C++ 2015-2022 per architecture from its runtime key
/// (<c>VC\Runtimes\x86|x64</c>, value <c>Installed</c> = 1, in either registry view), and the
/// DirectX end-user runtime from its <c>d3dx9_43.dll</c> in the 32-bit system folder. Missing ones
/// are installed from the installers bundled with the launcher, one at a time.
/// </summary>
internal sealed class PrerequisiteDetectionService : IPrerequisiteDetectionService
{
    /// <summary>
    /// Concatenated with "x86" or "x64", so the trailing backslash is required to form the full
    /// subkey path.
    /// </summary>
    private const string VcRuntimesKey = @"SOFTWARE\Microsoft\VisualStudio\14.0\VC\Runtimes\";

    private readonly ILogger<PrerequisiteDetectionService> _logger;

    public PrerequisiteDetectionService(ILogger<PrerequisiteDetectionService> logger) => _logger = logger;

    public bool IsVcRedistX86Installed() => IsVcRuntimeInstalled("x86");

    public bool IsVcRedistX64Installed() => IsVcRuntimeInstalled("x64");

    public bool IsDirectXRuntimeInstalled()
    {
        var systemX86 = Environment.GetFolderPath(Environment.SpecialFolder.SystemX86);
        // An empty SystemX86 path is treated as missing rather than probing "d3dx9_43.dll"
        // relative to the current directory.
        return !string.IsNullOrEmpty(systemX86) && File.Exists(Path.Combine(systemX86, "d3dx9_43.dll"));
    }

    public PrerequisiteStatus GetStatus() =>
        new(IsVcRedistX86Installed(), IsVcRedistX64Installed(), IsDirectXRuntimeInstalled());

    public async Task<Result> InstallMissingAsync(IProgress<string>? progress = null, CancellationToken cancellationToken = default)
    {
        // Status is read before the coordinator is awaited, so a runtime installed meanwhile by
        // another caller is still run again. Exit code 1638 then counts as success.
        var status = GetStatus();
        var steps = new List<(bool Missing, string Path, string Arguments, string Label)>
        {
            (!status.VcRedistX86Installed, PrerequisiteInstallerPaths.VcRedistX86Path, "/install /quiet /norestart", "Visual C++ x86"),
            (!status.VcRedistX64Installed, PrerequisiteInstallerPaths.VcRedistX64Path, "/install /quiet /norestart", "Visual C++ x64"),
            (!status.DirectXRuntimeInstalled, PrerequisiteInstallerPaths.DirectXBundledInstallerPath, "/silent", "DirectX"),
        };

        var failed = new List<string>();
        // The coordinator scope covers every step, and the steps are awaited one after another
        // inside it.
        using (await PrerequisiteInstallCoordinator.AcquireAsync(cancellationToken).ConfigureAwait(false))
        {
            foreach (var (missing, path, arguments, label) in steps.Where(s => s.Missing))
            {
                progress?.Report($"در حال نصب {label}…");
                // A failed step doesn't stop the rest. Every failed label is gathered and reported
                // together. Cancellation is not caught, so it ends the loop and propagates.
                if (!await RunAsync(path, arguments, label, cancellationToken).ConfigureAwait(false))
                {
                    failed.Add(label);
                }
            }
        }

        return failed.Count == 0
            ? Result.Success()
            : Result.Failure(new Error("Prerequisites.InstallFailed", "نصب این پیش\u200Cنیازها کامل نشد: " + string.Join("، ", failed)));
    }

    private async Task<bool> RunAsync(string path, string arguments, string label, CancellationToken cancellationToken)
    {
        // A missing installer counts as a failed step without starting any process.
        if (!File.Exists(path))
        {
            _logger.LogWarning("The bundled {Label} installer is missing at {Path}.", label, path);
            return false;
        }

        try
        {
            using var process = ElevatedProcess.Start(new ProcessStartInfo(path, arguments) { UseShellExecute = false, CreateNoWindow = true });
            // Cancelling stops only this wait. The installer process keeps running.
            await process.WaitForExitAsync(cancellationToken).ConfigureAwait(false);
            _logger.LogInformation("{Label} installer finished with exit code {ExitCode}.", label, process.ExitCode);
            // 3010: installed, restart pending; 1638: a same or newer version is already there.
            return process.ExitCode is 0 or 3010 or 1638;
        }
        catch (Exception ex) when (ex is System.ComponentModel.Win32Exception or InvalidOperationException)
        {
            _logger.LogError(ex, "The {Label} installer could not be run ({ExceptionType}).", label, ex.GetType().Name);
            return false;
        }
    }

    private static bool IsVcRuntimeInstalled(string architecture)
    {
        // Off Windows the registry can't be read, so the runtime is reported missing instead of
        // throwing.
        if (!OperatingSystem.IsWindows())
        {
            return false;
        }

        // Both views are checked, and the first one holding Installed = 1 ends the search. A view
        // that can't be opened or read is passed over.
        foreach (var view in new[] { RegistryView.Registry32, RegistryView.Registry64 })
        {
            try
            {
                using var hive = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, view);
                using var key = hive.OpenSubKey(VcRuntimesKey + architecture);
                // Only an integer value equal to 1 counts. A missing key or value, 0, or a value
                // of another type all mean not installed.
                if (key?.GetValue("Installed") is int installed && installed == 1)
                {
                    return true;
                }
            }
            catch (Exception ex) when (ex is System.Security.SecurityException or UnauthorizedAccessException or IOException)
            {
                // An unreadable view counts as not installed there.
            }
        }

        return false;
    }
}
