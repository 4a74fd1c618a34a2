using System.Runtime.InteropServices;
using System.Windows.Interop;
using GalteNo.Domain.Translation;

namespace GalteNo.TranslationAgent.Overlay;

/// <summary>
/// The player's translation keys, registered system-wide against an owner window so they work
/// while the game has focus. A key another program already holds is listed in
/// <see cref="Unavailable"/> instead of failing the rest. Must be used on the owner's thread.
/// </summary>
internal sealed class GlobalHotkeys : IDisposable
{
    private const int WmHotkey = 0x0312;
    private const uint ModNoRepeat = 0x4000;
    private const int FirstId = 0x5100;

    private readonly nint _owner;
    private readonly HwndSource? _source;
    private readonly Dictionary<int, TranslationHotkeyAction> _registered = new();
    private readonly List<TranslationHotkeyAction> _unavailable = new();

    private GlobalHotkeys(nint owner)
    {
        _owner = owner;
        _source = HwndSource.FromHwnd(owner);
        _source?.AddHook(OnMessage);
    }

    public event EventHandler<TranslationHotkeyAction>? Pressed;

    public IReadOnlyList<TranslationHotkeyAction> Unavailable => _unavailable;

    public static GlobalHotkeys Register(nint ownerHwnd, TranslationHotkeys bindings)
    {
        var hotkeys = new GlobalHotkeys(ownerHwnd);
        var id = FirstId;
        foreach (var action in TranslationHotkeys.Actions)
        {
            var gesture = bindings[action];
            // HotkeyGesture's modifier bits are the MOD_* values RegisterHotKey takes.
            if (RegisterHotKey(ownerHwnd, id, gesture.Modifiers | ModNoRepeat, gesture.VirtualKey))
            {
                hotkeys._registered[id] = action;
            }
            else
            {
                hotkeys._unavailable.Add(action);
            }

            id++;
        }

        return hotkeys;
    }

    private nint OnMessage(nint hwnd, int msg, nint wParam, nint lParam, ref bool handled)
    {
        if (msg == WmHotkey && _registered.TryGetValue((int)wParam, out var action))
        {
            handled = true;
            Pressed?.Invoke(this, action);
        }

        return 0;
    }

    public void Dispose()
    {
        foreach (var id in _registered.Keys)
        {
            UnregisterHotKey(_owner, id);
        }

        _registered.Clear();
        _source?.RemoveHook(OnMessage);
    }

    [DllImport("user32.dll", SetLastError = true)]
    internal static extern bool RegisterHotKey(nint hWnd, int id, uint fsModifiers, uint vk);

    [DllImport("user32.dll", SetLastError = true)]
    internal static extern bool UnregisterHotKey(nint hWnd, int id);
}
