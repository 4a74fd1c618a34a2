/*
 * Runs a silent installer and maps its exit code to an install result. RunAsync first hands the
 * job to InstallHostClient and only when that returns null starts the installer itself through
 * RunDirectAsync, recording the process id against the extracted directory. RunDirectAsync
 * launches through ElevatedProcess, runs the prerequisite and browser watchers alongside, waits
 * for the process and for any processes sharing the tracking path's file name, stops the watchers,
 * then checks the exit code.
 */
using System.Diagnostics;
using Microsoft.Extensions.Logging;
using GalteNo.Common.Results;

namespace GalteNo.Installation.Adapters;

internal static class SilentInstallRunner
{
    /// <summary>
    /// Exit codes counted as success; 3010 additionally sets RequiresRestart on the outcome.
    /// </summary>
    private static readonly int[] SuccessExitCodes = [0, 3010];

    public static async Task<Result<InstallOutcome>> RunAsync(
        ProcessStartInfo startInfo,
        string completionTrackingExecutablePath,
        string frameworkLabel,
        string extractedDirectory,
        string targetInstallDirectory,
        IPrerequisiteWatcherService prerequisiteWatcherService,
        IBrowserWatcherService browserWatcherService,
        ILogger logger,
        IProgress<string>? progress,
        CancellationToken cancellationToken)
    {
        var exePath = startInfo.FileName;
        var args = startInfo.ArgumentList.ToList();
        // Falls back to the executable's folder when no working directory was set, or to an empty
        // string when the path has none.
        var workingDir = !string.IsNullOrEmpty(startInfo.WorkingDirectory)
            ? startInfo.WorkingDirectory
            : Path.GetDirectoryName(startInfo.FileName) ?? string.Empty;
        var job = new InstallHostJob(exePath, args, workingDir,
            completionTrackingExecutablePath, frameworkLabel, extractedDirectory, targetInstallDirectory);

        try
        {
            var viaHost = await InstallHostClient.RunAsync(job, logger, progress, cancellationToken).ConfigureAwait(false);
            // A null from the host client means it did not run the job, so the installer runs
            // in-process instead; any non-null result, failures included, is returned unchanged.
            if (viaHost is not null)
            {
                return viaHost;
            }

            return await RunDirectAsync(startInfo, completionTrackingExecutablePath, frameworkLabel,
                extractedDirectory, targetInstallDirectory, prerequisiteWatcherService,
                browserWatcherService, logger, progress, cancellationToken,
                process => InstallerProcessRegistry.Register(extractedDirectory, process.Id)).ConfigureAwait(false);
        }
        finally
        {
            // Runs for both paths and on exceptions, so the extracted directory does not stay
            // registered after this call.
            InstallerProcessRegistry.Unregister(extractedDirectory);
        }
    }

    internal static async Task<Result<InstallOutcome>> RunDirectAsync(
        ProcessStartInfo startInfo,
        string completionTrackingExecutablePath,
        string frameworkLabel,
        string extractedDirectory,
        string targetInstallDirectory,
        IPrerequisiteWatcherService prerequisiteWatcherService,
        IBrowserWatcherService browserWatcherService,
        ILogger logger,
        IProgress<string>? progress,
        CancellationToken cancellationToken,
        Action<Process>? onStarted = null)
    {
        progress?.Report("در حال نصب بازی...");

        Process process;
        try
        {
            // A null from Start becomes an exception so it takes the same logged
            // Installer.LaunchFailed path as a thrown launch error.
            process = ElevatedProcess.Start(startInfo)
                ?? throw new InvalidOperationException("Process.Start returned null.");
        }
        catch (Exception ex)
        {
            logger.LogError(ex, "Failed to launch {FrameworkLabel} installer {Path} ({ExceptionType}): {Message}",
                frameworkLabel, startInfo.FileName, ex.GetType().Name, ex.Message);
            return Result.Failure<InstallOutcome>(new Error("Installer.LaunchFailed",
                "اجرای نصب‌کننده با خطا مواجه شد: " + ex.Message));
        }

        onStarted?.Invoke(process);

        // Linked so the watchers stop either when the caller cancels or when this method cancels
        // them after the installer finishes.
        using var watcherCts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        var prerequisiteWatcherTask = prerequisiteWatcherService.WatchAsync(
            extractedDirectory, targetInstallDirectory, process.Id, logger, watcherCts.Token);
        var browserWatcherTask = browserWatcherService.WatchAsync(logger, watcherCts.Token);

        int exitCode;
        try
        {
            await process.WaitForExitAsync(cancellationToken).ConfigureAwait(false);
            exitCode = process.ExitCode;
        }
        finally
        {
            process.Dispose();
        }

        progress?.Report("در حال تکمیل نصب...");

        try
        {
            // Happens before the exit code is checked, so failing installs also wait for
            // same-named processes before a result is returned.
            await ProcessCompletionWaiter.WaitForRelatedProcessesToExitAsync(
                completionTrackingExecutablePath, logger, cancellationToken).ConfigureAwait(false);
        }
        finally
        {
            // The watchers are told to stop before being awaited; only OperationCanceledException
            // is swallowed, any other watcher error propagates.
            watcherCts.Cancel();

            try
            {
                await Task.WhenAll(prerequisiteWatcherTask, browserWatcherTask).ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
                // Expected when the watchers honor their cancellation token.
            }
        }

        // Example: exit code 3010 yields success with RequiresRestart true, 0 yields success
        // without it, and 1 yields Installer.ExitCodeFailure carrying the code.
        if (Array.IndexOf(SuccessExitCodes, exitCode) >= 0)
        {
            var requiresRestart = exitCode == 3010;
            logger.LogInformation("{FrameworkLabel} installer completed with exit code {ExitCode} (RequiresRestart={RequiresRestart}).",
                frameworkLabel, exitCode, requiresRestart);
            return Result.Success(new InstallOutcome(exitCode, requiresRestart));
        }

        logger.LogError("{FrameworkLabel} installer exited with unexpected code {ExitCode}.", frameworkLabel, exitCode);
        return Result.Failure<InstallOutcome>(new Error("Installer.ExitCodeFailure",
            $"نصب خودکار با کد خروج غیرمنتظره {exitCode} پایان یافت."));
    }
}
