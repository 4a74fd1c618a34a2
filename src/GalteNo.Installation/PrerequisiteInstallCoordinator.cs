using System.Diagnostics;
using Microsoft.Extensions.Logging;

namespace GalteNo.Installation;

/// <summary>
/// Keeps prerequisite installs from overlapping: one bundled installer at a time, and none while a
/// process of the same family (vcredist or DirectX setup) is still alive.
/// </summary>
internal static class PrerequisiteInstallCoordinator
{
    private static readonly SemaphoreSlim Gate = new(1, 1);
    private static readonly TimeSpan FamilyExitLimit = TimeSpan.FromSeconds(30);
    private static readonly TimeSpan PollInterval = TimeSpan.FromMilliseconds(250);

    /// <summary>
    /// Polls the process list until no process of <paramref name="category"/> is left. Returns
    /// false when one is still alive after <see cref="FamilyExitLimit"/>.
    /// </summary>
    public static async Task<bool> WaitForFamilyToExitAsync(
        PrerequisiteCategory category,
        ILogger logger,
        CancellationToken cancellationToken)
    {
        var deadline = DateTime.UtcNow + FamilyExitLimit;
        while (true)
        {
            if (!AnyAlive(category))
            {
                return true;
            }

            if (DateTime.UtcNow >= deadline)
            {
                return false;
            }

            logger.LogDebug("Waiting for the {Category} prerequisite processes to exit.", category);
            await Task.Delay(PollInterval, cancellationToken).ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Waits for the single install slot; disposing the result frees it.
    /// </summary>
    public static async Task<IDisposable> AcquireAsync(CancellationToken cancellationToken)
    {
        await Gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        return new Releaser();
    }

    private static bool AnyAlive(PrerequisiteCategory category)
    {
        var alive = false;
        foreach (var process in Process.GetProcesses())
        {
            try
            {
                alive |= PrerequisiteWatcherService.Classify(process.ProcessName) == category;
            }
            catch (InvalidOperationException)
            {
                // Exited after the snapshot.
            }
            finally
            {
                process.Dispose();
            }
        }

        return alive;
    }

    private sealed class Releaser : IDisposable
    {
        public void Dispose() => Gate.Release();
    }
}
