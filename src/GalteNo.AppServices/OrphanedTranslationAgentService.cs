using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using Microsoft.Extensions.Logging;
using GalteNo.Installation.Translation;
using GalteNo.TranslationIpc;

namespace GalteNo.AppServices;

/// <summary>
/// What one cleanup pass found and decided. The counts are carried rather than re-derived because the processes are gone by the time anyone asks.
/// </summary>
public sealed record OrphanCleanupReport(int Candidates, int ShutDownGracefully, int Killed, int LeftAlone)
{
    /// <summary>
    /// The pass that found nothing.
    /// </summary>
    public static OrphanCleanupReport None { get; } = new(0, 0, 0, 0);
}

[System.Runtime.Versioning.SupportedOSPlatform("windows")]
internal sealed class OrphanedTranslationAgentService : IOrphanedTranslationAgentService
{
    // Abandoned translation agents are persistent background helpers, and one may be left over from a previous run that later stopped.
    private const string ProcessName = "LorvedexTranslationAgent";

    // A brand-new process needs a moment before it publishes its named pipe, so its absence only means something once it has been around for a while.
    private static readonly TimeSpan PipelessGrace = TimeSpan.FromSeconds(30);

    /// <summary>
    /// Upper bound on one connection attempt to a candidate's pipe; failing within it is read as
    /// the pipe being held by another client.
    /// </summary>
    private static readonly TimeSpan ConnectProbe = TimeSpan.FromMilliseconds(1000);

    // How long to give an agent to exit on its own before escalating.
    private static readonly TimeSpan GracefulExitWait = TimeSpan.FromSeconds(4);

    /// <summary>
    /// Which way one abandoned agent went, for the pass's report.
    /// </summary>
    private enum Outcome
    {
        LeftAlone,
        Graceful,
        Killed
    }

    private readonly ITranslationAgentController _agent;
    private readonly ILogger<OrphanedTranslationAgentService> _logger;

    // Never faults: a failed cleanup is logged inside the pass, so awaiting it never throws.
    private Task _pass = Task.CompletedTask;

    public OrphanedTranslationAgentService(ITranslationAgentController agent, ILogger<OrphanedTranslationAgentService> logger)
    {
        _agent = agent;
        _logger = logger;
    }

    // Cancellation is deliberately not threaded through: the pass runs once at startup in the background.
    public void Begin()
    {
        _pass = Task.Run(async () =>
        {
            try
            {
                await RunAsync().ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                // Cleanup must never abort startup; the pass simply did not happen this start.
                _logger.LogWarning(ex, "Orphaned translation agent cleanup failed");
            }
        });
    }

    public async Task WaitForCleanupAsync(TimeSpan timeout)
    {
        try
        {
            await _pass.WaitAsync(timeout).ConfigureAwait(false);
        }
        catch (TimeoutException)
        {
            // The pass is still running; it logs whatever it ends up doing. Startup stops waiting for it, which is the point of the timeout.
            _logger.LogWarning("Orphaned agent cleanup did not finish within {Timeout}; continuing", timeout);
        }
    }

    public async Task<OrphanCleanupReport> RunAsync(CancellationToken cancellationToken = default)
    {
        // Checked before any process is enumerated: while our own agent is running, there is nothing orphaned to clean up.
        if (_agent.IsRunning)
            return OrphanCleanupReport.None;

        // Normalized once so each candidate's module path compares against the same full form.
        var ownImage = Path.GetFullPath(TranslationAgentPaths.ExecutablePath);
        var candidates = 0;
        var graceful = 0;
        var killed = 0;
        var leftAlone = 0;
        foreach (var process in Process.GetProcessesByName(ProcessName))
        {
            using (process)
            {
                // Checked per process, before probing or ending it, so cancellation stops the pass
                // between candidates; each process handle is still disposed.
                cancellationToken.ThrowIfCancellationRequested();
                if (!IsThisInstallsServeAgent(process, ownImage))
                    continue;
                candidates++;
                // Any outcome other than Graceful or Killed counts as left alone, which keeps the
                // four report counts summing to candidates.
                switch (await DealWithAsync(process, cancellationToken).ConfigureAwait(false))
                {
                    case Outcome.Graceful: graceful++; break;
                    case Outcome.Killed: killed++; break;
                    default: leftAlone++; break;
                }
            }
        }

        // Individual decisions are logged where they are made; this line summarizes the pass. Silent in the common case.
        var report = new OrphanCleanupReport(candidates, graceful, killed, leftAlone);
        if (candidates > 0)
            _logger.LogInformation(
                "Orphaned translation agent cleanup: {Candidates} found, {Graceful} shut down, {Killed} killed, {Left} left alone",
                candidates, graceful, killed, leftAlone);
        return report;
    }

    /// <summary>
    /// Deals with one agent this install's image spawned. One whose pipe is held by a live owner is left alone; one too fresh to have published its pipe is left alone; any other is ended.
    /// </summary>
    private async Task<Outcome> DealWithAsync(Process process, CancellationToken cancellationToken)
    {
        // The pipe is looked up by the process name, not per process, so with several candidates
        // each one is judged by the same shared pipe.
        if (PipeExists())
        {
            // A client per candidate, released before the agent is ended.
            await using (var probe = new TranslationIpcClient())
            {
                // Connecting succeeds only when no other client holds the pipe; a success falls
                // through and the agent is ended after the probe is disposed.
                if ((await probe.ConnectAsync(ConnectProbe, cancellationToken).ConfigureAwait(false)).IsFailure)
                {
                    // The pipe could not be taken: another client is still connected to this agent.
                    _logger.LogInformation("Translation agent {Pid} has a live owner; leaving it alone", process.Id);
                    return Outcome.LeftAlone;
                }
            }
        }
        else if (AgeOf(process) < PipelessGrace)
        {
            // Too fresh to judge: an instance that just started appears pipeless until its server is listening, so killing on absence alone could take a healthy brand-new agent.
            return Outcome.LeftAlone;
        }

        // Reached when the probe connected or when a pipeless process is at least 30 seconds old.
        return await EndAsync(process, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Ends an agent that belongs to nobody: waits for it to exit on its own first, and kills it only if it is still alive after the grace.
    /// </summary>
    /// <returns>
    /// Which way it went, for the pass's report.
    /// </returns>
    private async Task<Outcome> EndAsync(Process process, CancellationToken cancellationToken)
    {
        try
        {
            using var wait = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
            // The grace and the caller's token share one token; the exception filter below tells
            // them apart by checking the caller's token.
            wait.CancelAfter(GracefulExitWait);
            await process.WaitForExitAsync(wait.Token).ConfigureAwait(false);
            return Outcome.Graceful;
        }
        // Only the grace expiring lands here; the caller's cancellation propagates.
        catch (OperationCanceledException) when (!cancellationToken.IsCancellationRequested)
        {
        }

        try
        {
            // It may have exited just as the grace ran out, so asking first avoids killing a process that is already gone.
            if (!process.HasExited)
            {
                // An agent that does not exit on its own is the anomaly this cleanup repairs.
                _logger.LogWarning("Translation agent {Pid} did not exit on its own; ending it", process.Id);
                process.Kill(entireProcessTree: true);
                // The kill is asynchronous; wait until the agent is really gone.
                await process.WaitForExitAsync(cancellationToken).ConfigureAwait(false);
            }

            // Reported as Killed even when the process turned out to have exited between the grace
            // and this check.
            return Outcome.Killed;
        }
        catch (Exception ex) when (ex is InvalidOperationException or Win32Exception)
        {
            // Lost the race to exit anyway — the process is gone, which is the state being cleaned up.
            return Outcome.LeftAlone;
        }
    }

    // Cheap filter before the pipe is probed: only an agent started from this install's image with the serve subcommand is ours.
    private static bool IsThisInstallsServeAgent(Process process, string ownImage)
    {
        try
        {
            var actual = process.MainModule?.FileName;
            if (actual is null || !string.Equals(Path.GetFullPath(actual), ownImage, StringComparison.OrdinalIgnoreCase))
                return false;
            // Null or unreadable command lines fail the check, so only a process whose command
            // line shows --serve counts.
            return CommandLineOf(process.Id)?.Contains("--serve", StringComparison.OrdinalIgnoreCase) is true;
        }
        // An elevated owner's module path and command line cannot be read by the medium-integrity shell. It is never reported as ours, so it is never killed.
        catch (Exception ex) when (ex is Win32Exception or InvalidOperationException or NotSupportedException)
        {
            return false;
        }
    }

    /// <summary>
    /// Reads a process's command line through a <c>System.Management</c> query.
    /// </summary>
    private static string? CommandLineOf(int processId)
    {
        using var searcher = new System.Management.ManagementObjectSearcher(
            $"SELECT CommandLine FROM Win32_Process WHERE ProcessId = {processId}");
        // The filter is on one pid, so at most one row matters; the first is returned and null
        // means no match or no CommandLine value.
        foreach (var query in searcher.Get())
            return query["CommandLine"] as string;
        return null;
    }

    // An unreadable start time counts as brand new, so a pipeless process is left alone rather than killed.
    private static TimeSpan AgeOf(Process process)
    {
        try
        {
            // Local clock against local start time; a clock change can skew the age in either
            // direction.
            return DateTime.Now - process.StartTime;
        }
        catch (Exception ex) when (ex is Win32Exception or InvalidOperationException)
        {
            // Zero is below the 30-second grace, so a pipeless process with this age is always
            // left alone.
            return TimeSpan.Zero;
        }
    }

    // Looks for a pipe named after the agent without connecting to it.
    internal static bool PipeExists()
    {
        try
        {
            // Any error while enumerating lands in the catch below; a match on the name alone
            // counts, whoever created the pipe.
            return Directory.EnumerateFileSystemEntries(@"\\.\pipe\")
                .Any(entry => string.Equals(Path.GetFileName(entry), ProcessName, StringComparison.OrdinalIgnoreCase));
        }
        // No pipe file system to enumerate: treated as no pipe.
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return false;
        }
    }
}
