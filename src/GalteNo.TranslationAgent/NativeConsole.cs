using System.Runtime.InteropServices;

namespace GalteNo.TranslationAgent;

/// <summary>
/// Silences what the native OCR engine prints through the C runtime, while the agent's own
/// console output carries on.
/// </summary>
internal static class NativeConsole
{
    private const int StdOutFd = 1;
    private const int WriteOnly = 0x0001;

    /// <summary>Points the C runtime's stdout at NUL.</summary>
    public static void SuppressEngineOutput()
    {
        // The managed writer is created now, on the real stdout handle, so redirecting the C
        // runtime's descriptor afterwards does not take it along.
        Console.Out.Flush();
        var nul = _open("NUL", WriteOnly);
        if (nul >= 0)
        {
            _dup2(nul, StdOutFd);
            _close(nul);
        }
    }

    [DllImport("ucrtbase.dll", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi)]
    private static extern int _open(string path, int flags);

    [DllImport("ucrtbase.dll", CallingConvention = CallingConvention.Cdecl)]
    private static extern int _dup2(int source, int target);

    [DllImport("ucrtbase.dll", CallingConvention = CallingConvention.Cdecl)]
    private static extern int _close(int fd);
}
