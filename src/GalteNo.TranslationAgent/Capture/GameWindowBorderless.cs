using System.Runtime.InteropServices;

namespace GalteNo.TranslationAgent.Capture;

/// <summary>What a game window looked like before it was made borderless, for putting it back.</summary>
internal sealed record BorderlessState(nint Window, nint Style, nint ExStyle, GameWindowLocator.Rect Bounds);

/// <summary>
/// Takes a game window's frame away and stretches it over its monitor, and puts it back.
/// </summary>
internal static class GameWindowBorderless
{
    private const int StyleIndex = -16;
    private const int ExStyleIndex = -20;
    private const long Chrome = 0x00C00000 | 0x00040000; // WS_CAPTION | WS_THICKFRAME
    private const long ChromeButtons = 0x00020000 | 0x00010000 | 0x00080000; // minimise, maximise, system menu
    private const long ExEdges = 0x00000001 | 0x00000200 | 0x00020000 | 0x00000100; // dialog, client, static, window edges
    private const uint FrameChanged = 0x0020;
    private const uint NoZOrder = 0x0004;
    private const uint NoOwnerZOrder = 0x0200;
    private const int AccessDeniedError = 5;

    public static BorderlessOutcome TryApply(nint hwnd, out BorderlessState? saved)
    {
        saved = null;
        var style = GetWindowLongPtrW(hwnd, StyleIndex);
        var exStyle = GetWindowLongPtrW(hwnd, ExStyleIndex);
        if (style == 0 || !GameWindowLocator.GetWindowRect(hwnd, out var bounds))
        {
            return BorderlessOutcome.NotApplicable;
        }

        if ((style & Chrome) == 0)
        {
            return BorderlessOutcome.AlreadyBorderless;
        }

        var monitor = GameWindowGeometry.TryGetPlacement(hwnd);
        Marshal.SetLastPInvokeError(0);
        if (SetWindowLongPtrW(hwnd, StyleIndex, (nint)(style & ~(Chrome | ChromeButtons))) == 0 && Marshal.GetLastPInvokeError() != 0)
        {
            return Marshal.GetLastPInvokeError() == AccessDeniedError ? BorderlessOutcome.AccessDenied : BorderlessOutcome.NotApplicable;
        }

        SetWindowLongPtrW(hwnd, ExStyleIndex, (nint)(exStyle & ~ExEdges));
        saved = new BorderlessState(hwnd, style, exStyle, bounds);
        if (monitor is { } placement)
        {
            // The placement is in DIU at system DPI; the window is moved in pixels.
            var scale = GetDpiForSystem() / 96.0;
            var m = placement.Monitor;
            SetWindowPos(hwnd, 0, (int)Math.Round(m.Left * scale), (int)Math.Round(m.Top * scale),
                (int)Math.Round(m.Width * scale), (int)Math.Round(m.Height * scale), FrameChanged | NoZOrder | NoOwnerZOrder);
        }
        else
        {
            SetWindowPos(hwnd, 0, 0, 0, 0, 0, FrameChanged | NoZOrder | NoOwnerZOrder | 0x0001 | 0x0002);
        }

        return BorderlessOutcome.Applied;
    }

    /// <summary>Whether the game has put its frame back.</summary>
    public static bool ChromeReturned(nint hwnd) => (GetWindowLongPtrW(hwnd, StyleIndex) & Chrome) != 0;

    public static bool Restore(BorderlessState state)
    {
        SetWindowLongPtrW(state.Window, StyleIndex, state.Style);
        SetWindowLongPtrW(state.Window, ExStyleIndex, state.ExStyle);
        var b = state.Bounds;
        return SetWindowPos(state.Window, 0, b.Left, b.Top, b.Right - b.Left, b.Bottom - b.Top, FrameChanged | NoZOrder | NoOwnerZOrder);
    }

    [DllImport("user32.dll", SetLastError = true)]
    private static extern nint GetWindowLongPtrW(nint hwnd, int index);

    [DllImport("user32.dll", SetLastError = true)]
    private static extern nint SetWindowLongPtrW(nint hwnd, int index, nint value);

    [DllImport("user32.dll", SetLastError = true)]
    private static extern bool SetWindowPos(nint hwnd, nint after, int x, int y, int width, int height, uint flags);

    [DllImport("user32.dll")]
    private static extern uint GetDpiForSystem();
}
