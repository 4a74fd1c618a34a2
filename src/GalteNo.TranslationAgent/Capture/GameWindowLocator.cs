/*
 * Picks a game's window in two passes. A Toolhelp snapshot of every process gives parent links,
 * and those links grow a set holding the given process and its descendants. Then every top-level
 * window is enumerated, and the largest qualifying one whose owning process is in that set is
 * kept. Each call takes a fresh snapshot and nothing is cached, so CountSearchedProcesses sees the
 * same kind of set as FindMainWindow but not necessarily the same set.
 */
using System.Runtime.InteropServices;

namespace GalteNo.TranslationAgent.Capture;

/// <summary>
/// Finds the window a launched game shows: the largest visible, unowned top-level window of the
/// process or of any process it started (launchers often hand over to a child).
/// </summary>
internal static class GameWindowLocator
{
    private const uint SnapProcess = 0x2;
    private const uint GetWindowOwner = 4;

    /// <summary>The window's handle, or 0 when the process tree shows none.</summary>
    public static nint FindMainWindow(int processId)
    {
        // The set is built once, before enumeration, so each window callback only does a hash
        // lookup.
        var tree = ProcessTree(processId);
        nint best = 0;
        long bestArea = 0;
        // EnumWindows calls the lambda once per top-level window, and the lambda updates the
        // captured best and bestArea.
        EnumWindows((hwnd, _) =>
        {
            GetWindowThreadProcessId(hwnd, out var owner);
            // GetWindow with the owner command gives 0 for an unowned window, which drops owned
            // pop-ups. The checks short-circuit, and a failing GetWindowRect drops the window.
            if (tree.Contains((int)owner) && IsWindowVisible(hwnd) && GetWindow(hwnd, GetWindowOwner) == 0 && GetWindowRect(hwnd, out var rect))
            {
                // The width is widened to long before multiplying, so a large window cannot
                // overflow int; 1920×1080 gives 2073600. The strict comparison keeps the first of
                // equal-sized windows, and a 0-area window never beats the starting 0.
                var area = (long)(rect.Right - rect.Left) * (rect.Bottom - rect.Top);
                if (area > bestArea)
                {
                    best = hwnd;
                    bestArea = area;
                }
            }

            // Returning true keeps enumeration going over every window.
            return true;
        }, 0);
        return best;
    }

    /// <summary>How many processes the search looks in: the process and its descendants.</summary>
    public static int CountSearchedProcesses(int processId) => ProcessTree(processId).Count;

    private static HashSet<int> ProcessTree(int root)
    {
        var parents = new List<(int Id, int Parent)>();
        // With the process flag, the snapshot holds all processes and the second argument is
        // ignored. A failed snapshot leaves parents empty, so the set is just the root.
        var snapshot = CreateToolhelp32Snapshot(SnapProcess, 0);
        if (snapshot != -1)
        {
            try
            {
                // Size must hold the marshalled struct size before the first call, or
                // Process32FirstW fails.
                var entry = new ProcessEntry { Size = (uint)Marshal.SizeOf<ProcessEntry>() };
                for (var more = Process32FirstW(snapshot, ref entry); more; more = Process32NextW(snapshot, ref entry))
                {
                    parents.Add(((int)entry.ProcessId, (int)entry.ParentProcessId));
                }
            }
            finally
            {
                CloseHandle(snapshot);
            }
        }

        var tree = new HashSet<int> { root };
        // Grows until no process is added: children, then their children.
        for (var grew = true; grew;)
        {
            grew = false;
            foreach (var (id, parent) in parents)
            {
                // Add returns false for ids already present, so a pass that adds nothing ends the
                // loop. Example: root 100, launcher 200 (parent 100), game 300 (parent 200) listed
                // before 200. Pass one adds only 200, pass two adds 300, and pass three adds
                // nothing.
                if (id != parent && tree.Contains(parent) && tree.Add(id))
                {
                    grew = true;
                }
            }
        }

        return tree;
    }

    /// <summary>
    /// Field order must match the native RECT that GetWindowRect fills in screen coordinates.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    internal struct Rect
    {
        public int Left;
        public int Top;
        public int Right;
        public int Bottom;
    }

    /// <summary>
    /// Mirrors the wide process entry field by field. Unicode marshalling and the 260-char ExeFile
    /// make Marshal.SizeOf match what the W functions expect.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct ProcessEntry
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

    private delegate bool EnumWindowsProc(nint hwnd, nint lParam);

    [DllImport("user32.dll")]
    private static extern bool EnumWindows(EnumWindowsProc callback, nint lParam);

    [DllImport("user32.dll")]
    private static extern uint GetWindowThreadProcessId(nint hwnd, out uint processId);

    [DllImport("user32.dll")]
    private static extern bool IsWindowVisible(nint hwnd);

    [DllImport("user32.dll")]
    private static extern nint GetWindow(nint hwnd, uint command);

    [DllImport("user32.dll")]
    internal static extern bool GetWindowRect(nint hwnd, out Rect rect);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern nint CreateToolhelp32Snapshot(uint flags, uint processId);

    [DllImport("kernel32.dll", CharSet = CharSet.Unicode)]
    private static extern bool Process32FirstW(nint snapshot, ref ProcessEntry entry);

    [DllImport("kernel32.dll", CharSet = CharSet.Unicode)]
    private static extern bool Process32NextW(nint snapshot, ref ProcessEntry entry);

    [DllImport("kernel32.dll")]
    private static extern bool CloseHandle(nint handle);
}
