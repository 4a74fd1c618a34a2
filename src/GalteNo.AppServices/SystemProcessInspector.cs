using System.ComponentModel;
using System.Diagnostics;

namespace GalteNo.AppServices;

/// <summary>
/// Reads process start times and watches for process exits through <c>System.Diagnostics</c>.
/// </summary>
internal sealed class SystemProcessInspector : IProcessInspector
{
    public DateTime? GetStartTimeUtc(int processId)
    {
        try
        {
            using var process = Process.GetProcessById(processId);
            // StartTime is local time; converted so callers compare in UTC.
            return process.StartTime.ToUniversalTime();
        }
        catch (Exception ex) when (ex is ArgumentException or InvalidOperationException or Win32Exception or NotSupportedException)
        {
            // Gone: `GetProcessById` answers an unknown and an exited pid identically.
            return null;
        }
    }

    public IDisposable? WatchExit(int processId, Action onExit)
    {
        try
        {
            var process = Process.GetProcessById(processId);
            // Must be set so the Exited handler can run.
            process.EnableRaisingEvents = true;
            process.Exited += (_, _) => onExit();
            // Already exited before the subscription: there is nothing left to watch.
            if (process.HasExited)
            {
                // The handle is released here because the caller gets null and has nothing to
                // dispose; onExit may already have run, or may run again, if exit happened during
                // subscription.
                process.Dispose();
                return null;
            }
            // The caller owns the returned process and ends the watch by disposing it.
            return process;
        }
        catch (Exception ex) when (ex is ArgumentException or InvalidOperationException or Win32Exception)
        {
            return null;
        }
    }
}
