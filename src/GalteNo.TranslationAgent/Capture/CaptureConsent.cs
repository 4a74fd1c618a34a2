/*
 * Gets a WinRT capture item for a window, either directly from a window handle or through the
 * system picker. TryCreateForWindow turns the class name into a native string and gets that
 * class's activation factory for the interop interface. It then calls the factory's window method
 * through its vtable and wraps the returned pointer. Each native reference is released in nested
 * finally blocks, innermost first. Any failing HRESULT is recorded in LastFailure, and the method
 * returns null.
 */
using System.Runtime.InteropServices;
using Windows.Graphics.Capture;

namespace GalteNo.TranslationAgent.Capture;

/// <summary>
/// How a capture item is had: straight from a known window handle, or from the system picker
/// where the player chooses the window.
/// </summary>
internal static unsafe class CaptureConsent
{
    /// <summary>
    /// This is the index of the factory's vtable entry that is called with the window handle.
    /// </summary>
    private const int CreateForWindowSlot = 3;

    private static readonly Guid InteropId = new("3628E81B-3CAC-4C60-B7F4-23CE0E0C3356");
    private static readonly Guid CaptureItemId = new("79C3F95B-31F7-4EC2-A464-632EF5D30760");

    /// <summary>Why the last <see cref="TryCreateForWindow"/> gave nothing.</summary>
    public static string? LastFailure { get; private set; }

    /// <summary>An item for the window without asking the player, or null.</summary>
    public static GraphicsCaptureItem? TryCreateForWindow(nint hwnd)
    {
        // LastFailure is cleared first, so it only ever reports this call's failure.
        LastFailure = null;
        const string ClassName = "Windows.Graphics.Capture.GraphicsCaptureItem";
        var hr = WindowsCreateString(ClassName, ClassName.Length, out var name);
        if (hr < 0)
        {
            LastFailure = $"WindowsCreateString 0x{hr:X8}";
            return null;
        }

        try
        {
            // The id is copied to a local so its address can be passed as a pointer.
            var interopId = InteropId;
            hr = RoGetActivationFactory(name, &interopId, out var factory);
            if (hr < 0)
            {
                LastFailure = $"RoGetActivationFactory 0x{hr:X8}";
                return null;
            }

            try
            {
                var itemId = CaptureItemId;
                IntPtr item;
                // The vtable pointer is read from the factory's first field, and the entry is
                // called as stdcall with the factory as its first argument. A null item counts as
                // a failure even when the HRESULT succeeds.
                hr = ((delegate* unmanaged[Stdcall]<IntPtr, nint, Guid*, IntPtr*, int>)(*(IntPtr**)factory)[CreateForWindowSlot])(factory, hwnd, &itemId, &item);
                if (hr < 0 || item == IntPtr.Zero)
                {
                    LastFailure = $"CreateForWindow 0x{hr:X8}";
                    return null;
                }

                try
                {
                    return GraphicsCaptureItem.FromAbi(item);
                }
                finally
                {
                    // The raw item reference is released once the managed wrapper has been built.
                    Marshal.Release(item);
                }
            }
            finally
            {
                Marshal.Release(factory);
            }
        }
        finally
        {
            WindowsDeleteString(name);
        }
    }

    /// <summary>The system picker over the owner window; null when the player declines.</summary>
    public static Task<GraphicsCaptureItem?> PickAsync(nint ownerHwnd)
    {
        var picker = new GraphicsCapturePicker();
        // The picker is tied to the owner window before it is shown.
        WinRT.Interop.InitializeWithWindow.Initialize(picker, ownerHwnd);
        return picker.PickSingleItemAsync().AsTask()!;
    }

    [DllImport("combase.dll", CharSet = CharSet.Unicode)]
    private static extern int WindowsCreateString(string source, int length, out IntPtr hstring);

    [DllImport("combase.dll")]
    private static extern int WindowsDeleteString(IntPtr hstring);

    [DllImport("combase.dll")]
    private static extern int RoGetActivationFactory(IntPtr activatableClassId, Guid* iid, out IntPtr factory);
}
