/*
 * Polls once a second until no process shares the installer's file name, giving up with a warning
 * after five minutes; cancellation throws instead of returning.
 */
using System.Diagnostics;
using Microsoft.Extensions.Logging;

namespace GalteNo.Installation.Adapters;

internal static class ProcessCompletionWaiter
{
    private static readonly TimeSpan PollInterval = TimeSpan.FromSeconds(1);
    private static readonly TimeSpan MaxWait = TimeSpan.FromMinutes(5);

    public static async Task WaitForRelatedProcessesToExitAsync(
        string executablePath,
        ILogger logger,
        CancellationToken cancellationToken)
    {
        // Matching is by name only: C:\Setup\setup.exe waits on every process named setup,
        // unrelated ones included.
        var baseName = Path.GetFileNameWithoutExtension(executablePath);
        var deadline = DateTime.UtcNow + MaxWait;

        while (DateTime.UtcNow < deadline)
        {
            cancellationToken.ThrowIfCancellationRequested();

            Process[] processes;
            try
            {
                processes = Process.GetProcessesByName(baseName);
            }
            catch (InvalidOperationException)
            {
                // A failed process lookup is treated as nothing left to wait for.
                return;
            }

            if (processes.Length == 0)
            {
                return;
            }

            // Only the count is needed, so each returned handle is released at once.
            foreach (var process in processes)
            {
                process.Dispose();
            }

            logger.LogDebug(
                "Still waiting on {Count} related process(es) named '{BaseName}' to exit.",
                processes.Length, baseName);

            await Task.Delay(PollInterval, cancellationToken).ConfigureAwait(false);
        }

        logger.LogWarning(
            "Gave up waiting for related '{BaseName}' processes to exit after {MaxWait}.",
            baseName, MaxWait);
    }
}
