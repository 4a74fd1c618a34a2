using System.Diagnostics;
using System.Management;
using System.Text.RegularExpressions;
using Microsoft.Extensions.Logging;

namespace GalteNo.Installation;

/// <summary>
/// Watches for browser processes that appear while a silent install is
/// running and closes those whose command line opens a URL containing a
/// known repack-group keyword (the post-install popup link).
///
/// The watcher polls a small allowlist of browser process names (chrome,
/// msedge, firefox, iexplore, opera, brave). Processes that already existed
/// when watching started are never touched. Each new process is examined
/// once: its command line is read through WMI (<c>Win32_Process</c>), the
/// first URL in it is extracted and matched against
/// <see cref="RepackGroupUrlKeywords"/>. A match kills the process tree;
/// anything else is left alone.
///
/// Scoped per install: the caller cancels the token once the installer exits.
/// </summary>
internal sealed class BrowserWatcherService : IBrowserWatcherService
{
    private static readonly string[] AllowlistProcessNames =
    [
        "chrome", "msedge", "firefox", "iexplore", "opera", "brave"
    ];

    /// <summary>
    /// Short enough that a popup opened by the installer is caught soon after it appears. Each tick
    /// runs one process enumeration per allowlisted name.
    /// </summary>
    private static readonly TimeSpan PollInterval = TimeSpan.FromMilliseconds(75);

    /// <summary>
    /// Stops at the first whitespace or double quote, so a quoted URL argument yields the URL
    /// without its closing quote. Only http and https links count.
    /// </summary>
    private static readonly Regex UrlPattern = new(
        @"https?://[^\s""]+",
        RegexOptions.IgnoreCase | RegexOptions.Compiled);

    public async Task WatchAsync(ILogger logger, CancellationToken cancellationToken)
    {
        // Browser processes that already exist at start are always
        // excluded (matched by process id), no matter what they're
        // pointed at, so the user's own windows are never killed.
        var baselinePidsByProcessName = new Dictionary<string, HashSet<int>>(StringComparer.OrdinalIgnoreCase);
        // The baseline is taken once, before the first poll. A browser started after this point
        // counts as new even if the user opened it.
        foreach (string processName in AllowlistProcessNames)
        {
            baselinePidsByProcessName[processName] = GetProcessIds(processName);
        }

        // Grows for the whole watch and is never pruned, so a pid seen once is skipped in every
        // later poll.
        var handledPids = new HashSet<int>();

        try
        {
            while (true)
            {
                // Checked at the top of each pass, so a cancellation between polls exits before
                // any further process is examined.
                cancellationToken.ThrowIfCancellationRequested();

                foreach (string processName in AllowlistProcessNames)
                {
                    CheckProcessName(processName, baselinePidsByProcessName[processName], handledPids, logger);
                }

                // Passing the token makes the delay itself throw on cancellation, so the loop ends
                // without waiting out the interval.
                await Task.Delay(PollInterval, cancellationToken).ConfigureAwait(false);
            }
        }
        catch (OperationCanceledException)
        {
            // Expected: the install finished and the caller cancelled
            // this watcher's CancellationToken. Anything else that
            // escapes this loop is intentionally NOT swallowed here.
        }
    }

    private static HashSet<int> GetProcessIds(string processName)
    {
        try
        {
            Process[] processes = Process.GetProcessesByName(processName);
            // Every Process handle is disposed even if collecting the ids throws.
            try
            {
                return processes.Select(p => p.Id).ToHashSet();
            }
            finally
            {
                foreach (Process process in processes)
                {
                    process.Dispose();
                }
            }
        }
        catch (InvalidOperationException)
        {
            // A failed enumeration gives an empty baseline, so every later process of that name
            // counts as new.
            return [];
        }
    }

    private static void CheckProcessName(
        string processName,
        HashSet<int> baselinePids,
        HashSet<int> handledPids,
        ILogger logger)
    {
        Process[] current;
        try
        {
            current = Process.GetProcessesByName(processName);
        }
        catch (InvalidOperationException)
        {
            // A failed enumeration skips this name for this pass only. The next poll tries again.
            return;
        }

        foreach (Process process in current)
        {
            // Each Process holds an OS handle, and it is released here whether or not the process
            // was killed.
            using (process)
            {
                CheckOneProcess(process, baselinePids, handledPids, logger);
            }
        }
    }

    private static void CheckOneProcess(
        Process process,
        HashSet<int> baselinePids,
        HashSet<int> handledPids,
        ILogger logger)
    {
        // A process that existed before the watcher started, or that was
        // already examined in an earlier poll, is never considered again.
        if (handledPids.Contains(process.Id) || baselinePids.Contains(process.Id))
        {
            return;
        }

        // Marked before the command line is read, so a process with no readable command line or no
        // URL is examined once and never retried.
        handledPids.Add(process.Id);

        string? commandLine = TryGetCommandLine(process.Id);
        string? url = commandLine is null ? null : TryExtractUrl(commandLine);
        if (url is null)
        {
            return;
        }

        if (!ContainsKnownRepackKeyword(url))
        {
            // A new browser process whose URL is not one of the known
            // repack-group links — leave it completely alone.
            logger.LogDebug(
                "New browser process {ProcessName} (pid {Pid}) opened a URL matching no known repack-group keyword — leaving it alone: {Url}",
                process.ProcessName,
                process.Id,
                url);
            return;
        }

        try
        {
            logger.LogInformation(
                "Closing browser process {ProcessName} (pid {Pid}) opened during a silent install — URL matched a known repack-group keyword (postinstall link, §C.16): {Url}",
                process.ProcessName,
                process.Id,
                url);
            // Kills the whole tree so that child processes started by this browser instance close
            // too.
            process.Kill(entireProcessTree: true);
        }
        catch (Exception ex)
        {
            // The process may already have exited since the check. The failure is logged and the
            // watch keeps going.
            logger.LogWarning(ex, "Could not close browser process {ProcessName} (pid {Pid}) ({ExceptionType}): {Message}", process.ProcessName, process.Id, ex.GetType().Name, ex.Message);
        }
    }

    private static bool ContainsKnownRepackKeyword(string url)
    {
        foreach (string keyword in RepackGroupUrlKeywords.Keywords)
        {
            // Case-insensitive substring match, so a keyword anywhere in the host, path or query
            // counts.
            if (url.Contains(keyword, StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }
        }

        return false;
    }

    private static string? TryExtractUrl(string commandLine)
    {
        Match match = UrlPattern.Match(commandLine);
        return match.Success ? match.Value : null;
    }

    private static string? TryGetCommandLine(int processId)
    {
        try
        {
            // The interpolated value is an int, so the query text holds only a number. Only the
            // first row is read, and no row means null.
            using var searcher = new System.Management.ManagementObjectSearcher(
                $"SELECT CommandLine FROM Win32_Process WHERE ProcessId = {processId}");
            foreach (System.Management.ManagementBaseObject item in searcher.Get())
            {
                // A null CommandLine value gives null, the same result as no row.
                return item["CommandLine"]?.ToString();
            }
        }
        catch (Exception)
        {
            // The process may have exited before the WMI query, or WMI
            // itself may be unavailable — either way there's no command
            // line to read, and this watcher is best-effort.
        }

        return null;
    }
}
