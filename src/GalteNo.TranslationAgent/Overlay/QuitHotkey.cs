/*
 * Registers Ctrl+Alt+Q against a window's handle and hooks that window's messages, so a hotkey
 * message carrying this id runs the supplied action. Register forces the handle to exist first,
 * because both the hook and the registration need it. Dispose unregisters only after a successful
 * registration, then removes the hook.
 */
using System.Windows;
using System.Windows.Interop;

namespace GalteNo.TranslationAgent.Overlay;

/// <summary>
/// Ctrl+Alt+Q, registered system-wide against a window, for closing the test overlays that
/// take no clicks. <see cref="IsRegistered"/> is false when another program holds the key.
/// </summary>
internal sealed class QuitHotkey : IDisposable
{
    private const int WmHotkey = 0x0312;
    private const int Id = 0x5151;
    /// <summary>
    /// Alt, Control and no-repeat bits, so holding the keys fires once.
    /// </summary>
    private const uint ModAltControlNoRepeat = 0x1 | 0x2 | 0x4000;
    private const uint VirtualKeyQ = 0x51;

    private readonly nint _handle;
    private readonly HwndSource? _source;
    private readonly Action _onPressed;

    private QuitHotkey(nint handle, Action onPressed)
    {
        _handle = handle;
        _onPressed = onPressed;
        _source = HwndSource.FromHwnd(handle);
        _source?.AddHook(OnMessage);
        // A failed registration only leaves IsRegistered false; the hook stays installed.
        IsRegistered = GlobalHotkeys.RegisterHotKey(handle, Id, ModAltControlNoRepeat, VirtualKeyQ);
    }

    public bool IsRegistered { get; }

    public static QuitHotkey Register(Window owner, Action onPressed) =>
        new(new WindowInteropHelper(owner).EnsureHandle(), onPressed);

    private nint OnMessage(nint hwnd, int msg, nint wParam, nint lParam, ref bool handled)
    {
        // The id check ignores other hotkeys registered on the same window.
        if (msg == WmHotkey && (int)wParam == Id)
        {
            handled = true;
            _onPressed();
        }

        return 0;
    }

    public void Dispose()
    {
        if (IsRegistered)
        {
            GlobalHotkeys.UnregisterHotKey(_handle, Id);
        }

        _source?.RemoveHook(OnMessage);
    }
}
