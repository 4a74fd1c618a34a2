/*
 * Win32 imports and constants for reading and rewriting a window's extended style bits.
 */
using System.Runtime.InteropServices;
using System.Windows;
using WpfApplication = System.Windows.Application;

namespace GalteNo.TranslationAgent.Overlay;

internal static class OverlayNativeMethods
{
    internal const int GWL_EXSTYLE = -20;
    internal const int WS_EX_LAYERED = 0x00080000;
    internal const int WS_EX_TRANSPARENT = 0x00000020;
    internal const int WS_EX_TOOLWINDOW = 0x00000080;

    [System.Runtime.InteropServices.DllImport("user32.dll", EntryPoint = "GetWindowLongW", SetLastError = true)]
    internal static extern int GetWindowLong(IntPtr hWnd, int nIndex);

    /// <summary>
    /// SetWindowLong replaces the whole style word, so new flags must be ORed into the value
    /// GetWindowLong returned to keep the existing bits.
    /// </summary>
    [System.Runtime.InteropServices.DllImport("user32.dll", EntryPoint = "SetWindowLongW", SetLastError = true)]
    internal static extern int SetWindowLong(IntPtr hWnd, int nIndex, int dwNewLong);
}
