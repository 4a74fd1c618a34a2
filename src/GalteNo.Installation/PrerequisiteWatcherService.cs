using System.ComponentModel;
using System.Diagnostics;
using System.Runtime.InteropServices;
using Microsoft.Extensions.Logging;

namespace GalteNo.Installation;

/// <summary>
/// Keeps a game repack's prerequisite bootstrapper from ever being seen. A <c>vcredist</c>,
/// <c>directx</c> or <c>dxsetup</c> process that the install launched is detected and its
/// window is hidden. Once that window has been on screen long enough to count, the process
/// is closed together with everything it spawned. Only afterwards is the prerequisite
/// installed silently here, by the client. The watcher polls the process list every 200 ms
/// (<see cref="PollInterval"/>), so no kernel subscription has to be maintained. Each poll
/// is contained in a single tick, and one failed tick never stops the loop.
/// </summary>
internal sealed class PrerequisiteWatcherService : IPrerequisiteWatcherService
{
    /// <summary>
    /// How long a candidate's window must have been on screen (hidden) before the watcher
    /// closes it.
    /// </summary>
    private static readonly TimeSpan GraceAfterWindow = TimeSpan.FromMilliseconds(900);

    /// <summary>
    /// How long a candidate that never showed a window may run before it is closed. This is
    /// measured from its first sighting and never restarted.
    /// </summary>
    private static readonly TimeSpan SilentRunLimit = TimeSpan.FromSeconds(75);

    /// <summary>
    /// Readiness is only checked once per poll, so a hidden window is closed between 900 and about
    /// 1100 ms after it was first hidden (900 ms grace plus up to one 200 ms poll).
    /// </summary>
    private static readonly TimeSpan PollInterval = TimeSpan.FromMilliseconds(200);

    private readonly IPrerequisiteDetectionService _detection;

    /// <summary>
    /// Reports a human-readable install step (see <see cref="IPrerequisiteWatcherService.Report"/>).
    /// </summary>
    public Action<string>? Report { get; set; }

    public PrerequisiteWatcherService(IPrerequisiteDetectionService detection)
    {
        _detection = detection;
    }

    /// <summary>
    /// Decides whether a process name (without extension) belongs to one of the prerequisite
    /// families. <c>vcredist…</c> and <c>vc_redist…</c> map to
    /// <see cref="PrerequisiteCategory.VcRedist"/>. <c>directx…</c>, <c>dxsetup</c> and
    /// <c>dxwebsetup</c> map to <see cref="PrerequisiteCategory.DirectX"/>. Every other process
    /// gives <c>null</c>.
    /// </summary>
    internal static PrerequisiteCategory? Classify(string processName)
    {
        // Trimmed and lowercased so the ordinal tests below match any casing. For example,
        // "VC_Redist.x64" becomes "vc_redist.x64", which maps to VcRedist. Process names carry no
        // ".exe", so "dxsetup" is compared exactly while the other families match by prefix.
        string normalized = processName.Trim().ToLowerInvariant();
        if (normalized.StartsWith("vcredist", StringComparison.Ordinal)
            || normalized.StartsWith("vc_redist", StringComparison.Ordinal))
        {
            return PrerequisiteCategory.VcRedist;
        }

        if (normalized is "dxsetup" or "dxwebsetup" || normalized.StartsWith("directx", StringComparison.Ordinal))
        {
            return PrerequisiteCategory.DirectX;
        }

        return null;
    }

    /// <summary>
    /// Runs until the token is cancelled and then returns normally instead of throwing. All state
    /// (seen, closed, pending) lives only for this call. With no installer pid, roots stays empty
    /// and ownership rests on the executable's location alone.
    /// </summary>
    public async Task WatchAsync(
        string extractedDirectory,
        string targetInstallDirectory,
        int? installerProcessId,
        ILogger logger,
        CancellationToken cancellationToken)
    {
        var roots = new HashSet<int>();
        if (installerProcessId is { } id)
        {
            roots.Add(id);
        }

        var seen = new Dictionary<int, Seen>();
        var closed = new HashSet<int>();
        var pending = new List<Task>();
        try
        {
            while (true)
            {
                // Checked before each tick so a cancelled watch takes no further snapshot.
                // Task.Delay below also throws on cancellation, so either point ends the loop.
                cancellationToken.ThrowIfCancellationRequested();
                // A failed tick must never stop the loop or change what the install sees.
                try
                {
                    await TickAsync(
                        extractedDirectory, targetInstallDirectory, roots, seen, closed, pending,
                        logger, cancellationToken).ConfigureAwait(false);
                }
                catch (Exception ex) when (ex is not OperationCanceledException)
                {
                    logger.LogWarning(ex, "A prerequisite watch tick failed ({ExceptionType}): {Message}",
                        ex.GetType().Name, ex.Message);
                }

                await Task.Delay(PollInterval, cancellationToken).ConfigureAwait(false);
            }
        }
        catch (OperationCanceledException)
        {
            // Watching ends on cancellation.
        }

        // Let any close that has already begun finish before returning. A prerequisite that is
        // still writing into the destination is a file the install could lose a race against.
        try
        {
            // Closes were started with CancellationToken.None, so cancelling the watch doesn't
            // interrupt them. This waits for their kills and silent installs too.
            await Task.WhenAll(pending).ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            logger.LogWarning(ex, "A prerequisite close ended with an error ({ExceptionType}): {Message}",
                ex.GetType().Name, ex.Message);
        }
    }

    /// <summary>One poll: find new candidates, hide their windows, close the ready ones.</summary>
    private async Task TickAsync(
        string extractedDirectory,
        string targetInstallDirectory,
        HashSet<int> roots,
        Dictionary<int, Seen> seen,
        HashSet<int> closed,
        List<Task> pending,
        ILogger logger,
        CancellationToken cancellationToken)
    {
        Process[] processes;
        try
        {
            // If the snapshot fails, this tick does nothing and the next poll retries.
            processes = Process.GetProcesses();
        }
        catch (InvalidOperationException)
        {
            return;
        }

        try
        {
            // Only names are matched here. The OS can deny access to a process's `MainModule`,
            // so reading it is the second step, in IsOurs.
            var candidates = new List<(Process process, PrerequisiteCategory category)>();
            foreach (var process in processes)
            {
                string name;
                try
                {
                    // Reading the name throws for a process that exited after the snapshot, and
                    // such a process is skipped.
                    name = process.ProcessName;
                }
                catch (InvalidOperationException)
                {
                    continue;
                }

                // Pids already handed to a close are excluded so one process is never queued
                // twice. Entries are never removed from closed during this call.
                if (Classify(name) is { } category && !closed.Contains(process.Id))
                {
                    candidates.Add((process, category));
                }
            }

            // In the common case nothing matched, and this return skips the Toolhelp snapshot on
            // every 200 ms poll.
            if (candidates.Count == 0)
            {
                return;
            }

            // One parent map serves all candidates of this tick. A process started after it was
            // taken is picked up on a later tick.
            var parents = ProcessTree.ParentMap();
            foreach (var (process, category) in candidates)
            {
                if (!IsOurs(process, extractedDirectory, targetInstallDirectory, roots, parents))
                {
                    continue;
                }

                if (!seen.TryGetValue(process.Id, out var record))
                {
                    record = new Seen(DateTime.UtcNow);
                    seen[process.Id] = record;
                    logger.LogInformation(
                        "Prerequisite process {ProcessName} (pid {Pid}) started by the install; watching it.",
                        process.ProcessName, process.Id);
                }

                // Hide any window that exists on the process or on anything it spawned, and note
                // when the first window was seen.
                if (ProcessTree.HideWindows(ProcessTree.WithDescendants(new[] { process.Id }, parents)) > 0
                    && record.WindowSeenAt is null)
                {
                    // Set only once, so the grace countdown starts at the first hidden window even
                    // if more windows appear later. For example, a window hidden at 3.0 s means
                    // the process is closed at the first tick at or after 3.9 s.
                    record.WindowSeenAt = DateTime.UtcNow;
                    logger.LogInformation("Hid the window of prerequisite process {ProcessName} (pid {Pid}).",
                        process.ProcessName, process.Id);
                    Report?.Invoke(
                        "پنجره\u200Cی پیش\u200Cنیاز ("
                        + (category == PrerequisiteCategory.VcRedist ? "Visual C++" : "DirectX")
                        + ") در پس\u200Cزمینه پنهان شد…");
                }

                // A candidate is ready to close in one of two ways. Either its window has been on
                // screen for GraceAfterWindow, or it has run without a window for SilentRunLimit.
                var ready = record.WindowSeenAt is { } shownAt
                    ? DateTime.UtcNow - shownAt >= GraceAfterWindow
                    : DateTime.UtcNow - record.FirstSeenAt >= SilentRunLimit;
                // With no window ever seen, a candidate first seen at 0 s is closed at the first
                // tick at or after 75 s.
                if (!ready)
                {
                    continue;
                }

                // Recorded before the task starts, so the next tick already skips this pid while
                // the kill is still running.
                closed.Add(process.Id);
                // The close runs off this polling loop, so killing a process tree and waiting for
                // it to die never delays the watch of anything else. WatchAsync awaits `pending`
                // before it returns.
                var (name, pid) = (process.ProcessName, process.Id);
                // The close uses CancellationToken.None, so the kill and install still finish
                // after the watch is cancelled.
                pending.Add(Task.Run(() =>
                    CloseAndSettleAsync(pid, name, category, logger, CancellationToken.None)));
            }
        }
        finally
        {
            foreach (var process in processes)
            {
                // Every Process from the snapshot is disposed each tick. Only pids and timestamps
                // carry over between polls.
                process.Dispose();
            }
        }
    }

    /// <summary>
    /// Kills the tree, waits for the whole family to be gone, skips if the machine already has the
    /// runtime, and otherwise runs the bundled installers one at a time.
    /// </summary>
    private async Task CloseAndSettleAsync(
        int pid,
        string processName,
        PrerequisiteCategory category,
        ILogger logger,
        CancellationToken cancellationToken)
    {
        logger.LogWarning(
            "Closing prerequisite process {ProcessName} (pid {Pid}, {Category}) and what it started: the install is not to show it.",
            processName, pid, category);
        try
        {
            // GetProcessById throws ArgumentException when no process has this pid, which is
            // handled as already closed.
            using var process = Process.GetProcessById(pid);
            // The whole tree is killed so processes the bootstrapper spawned, whose windows were
            // hidden along with it, don't keep running.
            process.Kill(entireProcessTree: true);
        }
        catch (ArgumentException)
        {
            // It has already exited, so it counts as closed.
        }
        catch (Exception ex) when (ex is InvalidOperationException or Win32Exception or NotSupportedException or AggregateException)
        {
            logger.LogWarning(ex, "Could not close prerequisite process {ProcessName} (pid {Pid}) ({ExceptionType}): {Message}",
                processName, pid, ex.GetType().Name, ex.Message);
            // Nothing is installed when the kill failed, because the original setup may still be
            // running.
            return;
        }

        // Install nothing while any process of the family is still alive.
        if (!await PrerequisiteInstallCoordinator.WaitForFamilyToExitAsync(
                category, logger, cancellationToken).ConfigureAwait(false))
        {
            logger.LogWarning(
                "Prerequisite family {Category} still has a live process after it was closed; not installing a second copy now.",
                category);
            return;
        }

        // Checked only after the kill, because the closed setup may already have completed its
        // install.
        if (IsInstalled(category))
        {
            logger.LogInformation(
                "Prerequisite {Category} is already on this machine; nothing to install.", category);
            Report?.Invoke(
                "پیش\u200Cنیاز از قبل روی سیستم هست؛ نیازی به نصب نبود.");
            return;
        }

        Report?.Invoke("در حال نصب پیش\u200Cنیازهای بازی…");
        try
        {
            // Only one prerequisite installs at a time.
            using var _ = await PrerequisiteInstallCoordinator.AcquireAsync(cancellationToken)
                .ConfigureAwait(false);
            // Both architectures run because IsInstalled requires both. A failure in x86 is logged
            // inside RunOwnInstallerAsync, and x64 still runs.
            if (category == PrerequisiteCategory.VcRedist)
            {
                await RunOwnInstallerAsync(PrerequisiteInstallerPaths.VcRedistX86Path,
                        ["/install", "/quiet", "/norestart"], "VC++ Redist x86", logger, cancellationToken)
                    .ConfigureAwait(false);
                await RunOwnInstallerAsync(PrerequisiteInstallerPaths.VcRedistX64Path,
                        ["/install", "/quiet", "/norestart"], "VC++ Redist x64", logger, cancellationToken)
                    .ConfigureAwait(false);
            }
            else
            {
                await RunOwnInstallerAsync(PrerequisiteInstallerPaths.DirectXBundledInstallerPath,
                        ["/silent"], "DirectX End-User Runtime", logger, cancellationToken)
                    .ConfigureAwait(false);
            }
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            logger.LogError(ex, "Failed to install prerequisite {Category} silently ({ExceptionType}): {Message}",
                category, ex.GetType().Name, ex.Message);
        }
    }

    /// <summary>
    /// Whether the machine already carries this prerequisite. VC++ counts as installed only
    /// when both architectures are.
    /// </summary>
    private bool IsInstalled(PrerequisiteCategory category)
        => category == PrerequisiteCategory.VcRedist
            ? _detection.IsVcRedistX86Installed() && _detection.IsVcRedistX64Installed()
            : _detection.IsDirectXRuntimeInstalled();

    /// <summary>
    /// A missing installer or failed start is logged rather than thrown, so the next installer
    /// still runs. The exit code is only logged.
    /// </summary>
    private static async Task RunOwnInstallerAsync(
        string installerPath,
        string[] arguments,
        string label,
        ILogger logger,
        CancellationToken cancellationToken)
    {
        if (!File.Exists(installerPath))
        {
            logger.LogWarning("{Label} installer not found at {Path}; cannot install it silently.",
                label, installerPath);
            return;
        }

        // ArgumentList requires UseShellExecute = false and quotes each argument separately.
        // CreateNoWindow keeps a console window from appearing.
        var start = new ProcessStartInfo
        {
            FileName = installerPath,
            UseShellExecute = false,
            CreateNoWindow = true,
        };
        foreach (var argument in arguments)
        {
            start.ArgumentList.Add(argument);
        }

        try
        {
            // A null return is turned into an exception so it is logged like any other start
            // failure.
            using var process = ElevatedProcess.Start(start)
                ?? throw new InvalidOperationException("Process.Start returned null.");
            await process.WaitForExitAsync(cancellationToken).ConfigureAwait(false);
            logger.LogInformation("{Label} silent install finished with exit code {ExitCode}.",
                label, process.ExitCode);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            logger.LogError(ex, "Failed to run {Label} silent install ({ExceptionType}): {Message}",
                label, ex.GetType().Name, ex.Message);
        }
    }

    /// <summary>
    /// Whether a prerequisite process belongs to this install. That is the case when it
    /// descends from one of the install's root processes. It is also the case when its
    /// executable lies in one of the expected locations (see
    /// <see cref="IsWithinExpectedLocation"/>). A process whose module can't be read is not
    /// the install's.
    /// </summary>
    private static bool IsOurs(
        Process process,
        string extractedDirectory,
        string targetInstallDirectory,
        IReadOnlySet<int> roots,
        IReadOnlyDictionary<int, int> parents)
    {
        // Ancestry is tried first because it needs no handle on the process. With no root pid,
        // only the path test remains.
        if (roots.Count > 0 && ProcessTree.DescendsFrom(process.Id, roots, parents))
        {
            return true;
        }

        string? processPath;
        try
        {
            // Reading another process's module can be denied. Any failure counts as not ours, so a
            // setup of unknown origin is never closed.
            processPath = process.MainModule?.FileName;
        }
        catch (Exception)
        {
            return false;
        }

        return processPath is not null && IsWithinExpectedLocation(processPath, extractedDirectory, targetInstallDirectory);
    }

    /// <summary>
    /// True when the process's executable lies where a game repack keeps its own prerequisite
    /// bootstrapper. That is inside the just-extracted folder or the target install directory.
    /// It also covers a path under %TEMP% that contains <c>is-</c>, as an Inno Setup staging
    /// folder does.
    /// </summary>
    internal static bool IsWithinExpectedLocation(
        string processPath,
        string extractedDirectory,
        string targetInstallDirectory)
    {
        // GetFullPath resolves ".." segments, so "X\game\..\other\setup.exe" is not treated as
        // lying under "X\game".
        var normalized = Path.GetFullPath(processPath);
        if (IsWithinDirectory(normalized, extractedDirectory) || IsWithinDirectory(normalized, targetInstallDirectory))
        {
            return true;
        }

        string tempRoot = Path.GetFullPath(Path.GetTempPath());
        return normalized.StartsWith(tempRoot, StringComparison.OrdinalIgnoreCase)
            && normalized.Contains("is-", StringComparison.OrdinalIgnoreCase);
    }

    private static bool IsWithinDirectory(string normalizedProcessPath, string candidateDirectory)
    {
        // A blank directory matches nothing. GetFullPath would throw on it.
        if (string.IsNullOrWhiteSpace(candidateDirectory))
        {
            return false;
        }

        // The separator is appended after trimming. Otherwise "C:\Games\Foo" would match
        // "C:\Games\Foobar\setup.exe", and a trailing separator on the input would double.
        var normalizedDirectory = Path.GetFullPath(candidateDirectory).TrimEnd(Path.DirectorySeparatorChar);
        return normalizedProcessPath.StartsWith(normalizedDirectory + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>What is known about a candidate across polls.</summary>
    private sealed class Seen
    {
        public Seen(DateTime firstSeenAt) => FirstSeenAt = firstSeenAt;

        /// <summary>When the candidate was first observed (never updated).</summary>
        public DateTime FirstSeenAt { get; }

        /// <summary>When its window first appeared (null until one is seen).</summary>
        public DateTime? WindowSeenAt { get; set; }
    }
}

/// <summary>
/// Process tree and window primitives that <see cref="PrerequisiteWatcherService"/> is built
/// on. Toolhelp snapshots give the parent map. EnumWindows and SW_HIDE keep a setup's UI off
/// the desktop without closing it first.
/// </summary>
internal static class ProcessTree
{
    private const uint Th32CsSnapProcess = 0x00000002;
    private const int SwHide = 0;

    /// <summary>
    /// The machine's process→parent map, taken from one Toolhelp snapshot.
    /// </summary>
    public static Dictionary<int, int> ParentMap()
    {
        var map = new Dictionary<int, int>();
        var snapshot = CreateToolhelp32Snapshot(Th32CsSnapProcess, 0);
        // A failed snapshot (null or INVALID_HANDLE_VALUE) gives an empty map. DescendsFrom then
        // returns false, and WithDescendants returns just the roots.
        if (snapshot == IntPtr.Zero || snapshot == new IntPtr(-1))
        {
            return map;
        }

        try
        {
            // The struct size has to be set before Process32First, or the call fails.
            var entry = new ProcessEntry32 { Size = (uint)Marshal.SizeOf<ProcessEntry32>() };
            if (!Process32First(snapshot, ref entry))
            {
                return map;
            }

            do
            {
                // The indexer is used so a repeated pid overwrites its entry instead of throwing.
                map[(int)entry.ProcessId] = (int)entry.ParentProcessId;
            }
            while (Process32Next(snapshot, ref entry));
        }
        finally
        {
            CloseHandle(snapshot);
        }

        return map;
    }

    /// <summary>
    /// Whether <paramref name="pid"/> was spawned, directly or transitively, by any process in
    /// <paramref name="ancestors"/>. The walk is bounded and stops on a self-parent, because
    /// pids are reused and an unbounded walk could loop.
    /// </summary>
    public static bool DescendsFrom(int pid, IReadOnlySet<int> ancestors, IReadOnlyDictionary<int, int> parents)
    {
        var current = pid;
        // The pid itself is never tested, only its ancestors, so a root is not its own descendant.
        // Chains deeper than 24 levels count as not descending. For example, with 300→200→100,
        // DescendsFrom(300, {100}) reaches 100 on the second step.
        for (int step = 0; step < 24; step++)
        {
            if (!parents.TryGetValue(current, out var parent) || parent == 0 || parent == current)
            {
                return false;
            }

            if (ancestors.Contains(parent))
            {
                return true;
            }

            current = parent;
        }

        return false;
    }

    /// <summary>
    /// <paramref name="roots"/> plus every process spawned, directly or transitively, by any of
    /// them. The set is extended from the map until it stops growing.
    /// </summary>
    public static HashSet<int> WithDescendants(IEnumerable<int> roots, IReadOnlyDictionary<int, int> parents)
    {
        // The map has no order, so passes repeat until nothing is added. For roots {100} and map
        // {300→200, 200→100}, one pass may add only 200, the next adds 300, and a third confirms.
        var set = new HashSet<int>(roots);
        bool grew;
        do
        {
            grew = false;
            foreach (var (pid, parent) in parents)
            {
                if (!set.Contains(pid) && set.Contains(parent))
                {
                    set.Add(pid);
                    grew = true;
                }
            }
        }
        while (grew);
        return set;
    }

    /// <summary>
    /// Hides every visible top-level window owned by any of the given processes. The processes
    /// keep running, and the caller decides when to close them.
    /// </summary>
    /// <returns>How many windows were hidden.</returns>
    public static int HideWindows(IReadOnlySet<int> pids)
    {
        int hidden = 0;
        EnumWindows((hWnd, _) =>
        {
            // Only visible windows count, so once a process's windows are hidden, later ticks
            // return 0 for it.
            if (GetWindowThreadProcessId(hWnd, out var owner) != 0 && pids.Contains((int)owner) && IsWindowVisible(hWnd))
            {
                // The async variant posts the hide without waiting on the owning thread, so a hung
                // setup can't stall the poll.
                ShowWindowAsync(hWnd, SwHide);
                hidden++;
            }

            // Returning true keeps the enumeration going over every top-level window.
            return true;
        }, IntPtr.Zero);
        return hidden;
    }

    /// <summary>
    /// The layout must match PROCESSENTRY32W. The nint field keeps the size correct in both 32- and
    /// 64-bit processes, and 260 is MAX_PATH.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct ProcessEntry32
    {
        public uint Size;
        public uint Usage;
        public uint ProcessId;
        public nint DefaultHeapId;
        public uint ModuleId;
        public uint Threads;
        public uint ParentProcessId;
        public int PriorityClassBase;
        public uint Flags;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 260)]
        public string ExeFile;
    }

    private delegate bool EnumWindowsProc(IntPtr hWnd, IntPtr lParam);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern IntPtr CreateToolhelp32Snapshot(uint flags, uint processId);

    [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool Process32First(IntPtr snapshot, ref ProcessEntry32 entry);

    [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool Process32Next(IntPtr snapshot, ref ProcessEntry32 entry);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool CloseHandle(IntPtr handle);

    [DllImport("user32.dll")]
    private static extern bool EnumWindows(EnumWindowsProc callback, IntPtr lParam);

    [DllImport("user32.dll")]
    private static extern uint GetWindowThreadProcessId(IntPtr hWnd, out uint processId);

    [DllImport("user32.dll")]
    private static extern bool IsWindowVisible(IntPtr hWnd);

    [DllImport("user32.dll")]
    private static extern bool ShowWindowAsync(IntPtr hWnd, int command);
}
