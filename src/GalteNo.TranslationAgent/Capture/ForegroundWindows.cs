using System.Runtime.InteropServices;

namespace GalteNo.TranslationAgent.Capture;

/// <summary>
/// Brings a window of the agent to the front over a full-screen game, so the picker opened
/// against it is seen.
/// </summary>
internal static class ForegroundWindows
{
    public static void Raise(nint hwnd)
    {
        // Windows lets only the thread that owns the foreground change it; joining its input
        // queue for the call borrows that right.
        var foregroundThread = GetWindowThreadProcessId(GetForegroundWindow(), 0);
        var ownThread = GetCurrentThreadId();
        var joined = foregroundThread != 0 && foregroundThread != ownThread && AttachThreadInput(ownThread, foregroundThread, true);
        try
        {
            BringWindowToTop(hwnd);
            SetForegroundWindow(hwnd);
        }
        finally
        {
            if (joined)
            {
                AttachThreadInput(ownThread, foregroundThread, false);
            }
        }
    }

    [DllImport("user32.dll")]
    private static extern nint GetForegroundWindow();

    [DllImport("user32.dll")]
    private static extern uint GetWindowThreadProcessId(nint hwnd, nint processId);

    [DllImport("kernel32.dll")]
    private static extern uint GetCurrentThreadId();

    [DllImport("user32.dll")]
    private static extern bool AttachThreadInput(uint attach, uint attachTo, bool join);

    [DllImport("user32.dll")]
    private static extern bool BringWindowToTop(nint hwnd);

    [DllImport("user32.dll")]
    private static extern bool SetForegroundWindow(nint hwnd);
}
