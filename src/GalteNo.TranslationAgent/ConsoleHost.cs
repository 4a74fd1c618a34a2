using System.Runtime.InteropServices;
using System.Text;

namespace GalteNo.TranslationAgent;

/// <summary>
/// Gives the windowed agent the console of the terminal that started it, so its output appears
/// there. Output the parent redirected (the launcher reading a pipe) is left as it is.
/// </summary>
internal static class ConsoleHost
{
    private const int AttachParentProcess = -1;
    private const int StdOutputHandle = -11;
    private const int StdErrorHandle = -12;

    /// <summary>True when the parent's console was attached.</summary>
    public static bool TryAttachToParent()
    {
        if (!OperatingSystem.IsWindows())
        {
            return false;
        }

        var outRedirected = IsRedirected(StdOutputHandle);
        var errorRedirected = IsRedirected(StdErrorHandle);
        if ((outRedirected && errorRedirected) || !AttachConsole(AttachParentProcess))
        {
            return false;
        }

        try
        {
            Console.OutputEncoding = Encoding.UTF8;
        }
        catch (IOException)
        {
        }

        // The writers are made again so they point at the console just attached.
        if (!outRedirected)
        {
            Console.SetOut(new StreamWriter(Console.OpenStandardOutput(), new UTF8Encoding(false)) { AutoFlush = true });
        }

        if (!errorRedirected)
        {
            Console.SetError(new StreamWriter(Console.OpenStandardError(), new UTF8Encoding(false)) { AutoFlush = true });
        }

        return true;
    }

    private static bool IsRedirected(int which)
    {
        var handle = GetStdHandle(which);
        return handle != 0 && handle != -1;
    }

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool AttachConsole(int processId);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern nint GetStdHandle(int which);
}
