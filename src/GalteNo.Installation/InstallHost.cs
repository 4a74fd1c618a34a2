using System.Diagnostics;
using System.Text.Json;
using Microsoft.Extensions.Logging;
using GalteNo.Common.Results;
using GalteNo.Installation.Adapters;
using GalteNo.Installation.Logging;

namespace GalteNo.Installation;

/// <summary>
/// The handshake between the running client and the elevated installer host. The job and result travel as JSON
/// files: a file survives the process boundary where a closure and an exception cannot.
/// </summary>
internal sealed record InstallHostJob(
    string FileName,
    List<string> Arguments,
    string WorkingDirectory,
    string TrackedExecutablePath,
    string FrameworkLabel,
    string ExtractedDirectory,
    string TargetInstallDirectory);

internal sealed record InstallHostResult(int? ExitCode, bool RequiresRestart, string? ErrorCode, string? ErrorMessage);

/// <summary>
/// Client side of the host handshake. Returns <c>null</c> when the host cannot be used at all — the executable path
/// is unknown, the host is disabled, or the elevation is declined — so the caller can fall back to running the
/// installer itself.
/// </summary>
internal static class InstallHostClient
{
    /// <summary>Set to <c>"1"</c> to disable the elevated host and always run installers directly — the escape hatch
    /// for the cases the host cannot serve, and for debugging the install path.</summary>
    internal const string DisableVariable = "LORVEDEX_NO_INSTALL_HOST";

    private static string ReadLine(string path)
    {
        try
        {
            using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
            using var reader = new StreamReader(stream);
            return reader.ReadToEnd().Trim();
        }
        catch (IOException)
        {
            return string.Empty;
        }
    }

    /// <summary>
    /// Runs the install job in the elevated host. Every file the job uses — the job itself, the result, the cancel
    /// sentinel and the progress file — is created on demand and removed afterwards.
    /// </summary>
    /// <returns>
    /// <c>null</c> when the host is not available at all, so the caller can run the installer itself; otherwise the
    /// host's outcome, which carries a failure when the elevated run did not succeed.
    /// </returns>
    public static async Task<Result<InstallOutcome>?> RunAsync(
        InstallHostJob job,
        ILogger logger,
        IProgress<string>? progress,
        CancellationToken cancellationToken)
    {
        var selfPath = Environment.ProcessPath;
        if (string.IsNullOrEmpty(selfPath) || !File.Exists(selfPath)
            || Environment.GetEnvironmentVariable(DisableVariable) == "1")
        {
            return null;
        }

        var hostDirectory = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "GalteNo", "host");
        Directory.CreateDirectory(hostDirectory);
        var jobPath = Path.Combine(hostDirectory, $"{Guid.NewGuid():N}.job.json");
        await File.WriteAllTextAsync(jobPath, JsonSerializer.Serialize(job), cancellationToken).ConfigureAwait(false);
        var resultPath = jobPath + ".result.json";
        var cancelPath = jobPath + ".cancel";
        var progressPath = jobPath + ".progress";

        try
        {
            progress?.Report("در حال آماده‌سازی نصب...");
            Process host;
            try
            {
                var process = Process.Start(new ProcessStartInfo(selfPath)
                {
                    UseShellExecute = true,
                    Verb = "runas",
                    WindowStyle = ProcessWindowStyle.Hidden,
                    Arguments = $"--install-host \"{jobPath}\"",
                    WorkingDirectory = Path.GetDirectoryName(selfPath) ?? string.Empty,
                });
                if (process is null)
                {
                    throw new InvalidOperationException("Process.Start returned null.");
                }
                host = process;
            }
            catch (System.ComponentModel.Win32Exception exception)
            {
                // The prompt was declined (1223) or elevation is unavailable: the in-process path still works.
                logger.LogWarning(exception, "The install host could not be started elevated ({Code}); running the installer directly.", exception.NativeErrorCode);
                return null;
            }

            InstallerProcessRegistry.Register(job.ExtractedDirectory, host.Id);
            try
            {
                progress?.Report("در حال نصب بازی...");
                logger.LogInformation("Install host started (pid {Pid}) for {Installer}.", host.Id, job.FileName);
                var reported = string.Empty;
                while (!host.HasExited)
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    try
                    {
                        await host.WaitForExitAsync(cancellationToken).WaitAsync(TimeSpan.FromMilliseconds(600), cancellationToken).ConfigureAwait(false);
                    }
                    catch (TimeoutException)
                    {
                        // Still running — only the progress poll below.
                    }

                    var step = File.Exists(progressPath) ? ReadLine(progressPath) : string.Empty;
                    if (step.Length > 0 && step != reported)
                    {
                        reported = step;
                        progress?.Report(step);
                    }
                }
            }
            catch (OperationCanceledException)
            {
                // The sentinel lets the host terminate the installer.
                await File.WriteAllTextAsync(cancelPath, "cancel", CancellationToken.None).ConfigureAwait(false);
                using var grace = new CancellationTokenSource(TimeSpan.FromSeconds(20));
                try
                {
                    await host.WaitForExitAsync(grace.Token).ConfigureAwait(false);
                }
                catch (OperationCanceledException)
                {
                    // The host did not honour it in time: the earlier cancellation is the one reported.
                }

                throw;
            }
            finally
            {
                host.Dispose();
            }

            if (!File.Exists(resultPath))
            {
                logger.LogError("The install host ended without a result for {Installer}.", job.FileName);
                return Result.Failure<InstallOutcome>(new Error("Installer.HostFailed", "نصب با دسترسی مدیر بدون نتیجه پایان یافت. گزارش خطا را ببینید."));
            }

            var result = JsonSerializer.Deserialize<InstallHostResult>(await File.ReadAllTextAsync(resultPath, cancellationToken).ConfigureAwait(false));
            if (result is null)
            {
                return Result.Failure<InstallOutcome>(new Error("Installer.HostFailed", "نتیجه\u200Cی نصب خوانده نشد."));
            }

            return result.ErrorCode is null && result.ExitCode is { } code
                ? Result.Success(new InstallOutcome(code, result.RequiresRestart))
                : Result.Failure<InstallOutcome>(new Error(result.ErrorCode ?? "Installer.HostFailed", result.ErrorMessage ?? "نصب ناموفق بود."));
        }
        finally
        {
            foreach (var path in new[] { jobPath, resultPath, cancelPath, progressPath })
            {
                try
                {
                    File.Delete(path);
                }
                catch (IOException)
                {
                    // A stray file in the user's profile is harmless.
                }
            }
        }
    }
}

/// <summary>
/// The elevated installer host: <c>GalteNo.exe --install-host &lt;job&gt;</c>. Started with the <c>runas</c> verb,
/// so Windows marks it elevated and it can run the game's own installer with administrator rights.
/// </summary>
/// <remarks>
/// It depends on nothing but the install adapters and the log file.
/// </remarks>
public static class InstallHostEntry
{
    public static int Run(string jobPath)
    {
        var resultPath = jobPath + ".result.json";
        using var loggers = new FileLoggerProvider("host");
        var logger = loggers.CreateLogger("InstallHost");
        try
        {
            var job = JsonSerializer.Deserialize<InstallHostJob>(File.ReadAllText(jobPath))
                ?? throw new InvalidOperationException("Empty job.");
            logger.LogInformation("Install host running {Installer} (elevated).", job.FileName);

            using var cancel = new CancellationTokenSource();
            var watcher = Task.Run(async () =>
            {
                while (!cancel.IsCancellationRequested)
                {
                    if (File.Exists(jobPath + ".cancel"))
                    {
                        cancel.Cancel();
                        return;
                    }

                    await Task.Delay(500).ConfigureAwait(false);
                }
            });

            var startInfo = new ProcessStartInfo
            {
                FileName = job.FileName,
                WorkingDirectory = job.WorkingDirectory,
                UseShellExecute = false,
                CreateNoWindow = true,
            };
            foreach (var argument in job.Arguments)
            {
                startInfo.ArgumentList.Add(argument);
            }

            int? installerPid = null;
            var prerequisites = new PrerequisiteWatcherService(new PrerequisiteDetectionService(new LoggerAdapter<PrerequisiteDetectionService>(loggers.CreateLogger("Prerequisites"))))
            {
                Report = text =>
                {
                    try
                    {
                        File.WriteAllText(jobPath + ".progress", text);
                    }
                    catch (IOException)
                    {
                        // Progress text is best-effort; the result file is the contract.
                    }
                },
            };
            var cleaner = new InstallerShortcutCleaner(new LoggerAdapter<InstallerShortcutCleaner>(loggers.CreateLogger("Shortcuts")));
            var before = cleaner.Take();
            var result = SilentInstallRunner.RunDirectAsync(
                startInfo,
                job.TrackedExecutablePath,
                job.FrameworkLabel,
                job.ExtractedDirectory,
                job.TargetInstallDirectory,
                prerequisites,
                new BrowserWatcherService(),
                logger,
                progress: null,
                cancel.Token,
                onStarted: process => installerPid = process.Id).GetAwaiter().GetResult();

            if (cancel.IsCancellationRequested && installerPid is { } pid)
            {
                TryKill(pid);
            }

            try
            {
                cleaner.RemoveCreatedSince(before, job.TargetInstallDirectory);
            }
            catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or ArgumentException)
            {
                logger.LogDebug(exception, "The installer's shortcuts could not be removed by the install host.");
            }

            cancel.Cancel();
            watcher.GetAwaiter().GetResult();
            var output = result.IsSuccess
                ? new InstallHostResult(result.Value.ExitCode, result.Value.RequiresRestart, null, null)
                : new InstallHostResult(null, false, result.Error.Code, result.Error.Message);
            File.WriteAllText(resultPath, JsonSerializer.Serialize(output));
            return result.IsSuccess ? 0 : 1;
        }
        catch (Exception exception)
        {
            logger.LogError(exception, "The install host failed ({ExceptionType}): {Message}", exception.GetType().Name, exception.Message);
            try
            {
                File.WriteAllText(resultPath, JsonSerializer.Serialize(new InstallHostResult(null, false, "Installer.HostFailed", exception.Message)));
            }
            catch (IOException)
            {
                // The connected client surfaces its timeout; there is nothing better to do here.
            }

            return 2;
        }
    }

    private static void TryKill(int pid)
    {
        try
        {
            using var process = Process.GetProcessById(pid);
            process.Kill(entireProcessTree: true);
        }
        catch (Exception exception) when (exception is ArgumentException or InvalidOperationException or System.ComponentModel.Win32Exception)
        {
            // The installer may already have exited on its own.
        }
    }

    /// <summary>Satisfies the typed <see cref="ILogger{TCategoryName}"/> the install adapters require.</summary>
    private sealed class LoggerAdapter<T> : ILogger<T>
    {
        private readonly ILogger _inner;

        public LoggerAdapter(ILogger inner) => _inner = inner;

        public IDisposable? BeginScope<TState>(TState state) where TState : notnull => _inner.BeginScope(state);

        public bool IsEnabled(LogLevel logLevel) => _inner.IsEnabled(logLevel);

        public void Log<TState>(LogLevel logLevel, EventId eventId, TState state, Exception? exception, Func<TState, Exception?, string> formatter)
            => _inner.Log(logLevel, eventId, state, exception, formatter);
    }
}
