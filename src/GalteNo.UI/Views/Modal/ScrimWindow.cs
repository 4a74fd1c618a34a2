using System;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Animation;

namespace GalteNo.UI.Views.Modal
{
    /// <summary>
    /// A transient semi-transparent black scrim laid over a window while a dialog
    /// is open above it. It is released by the caller once the dialog closes.
    /// Clicking the scrim invokes the optional callback.
    /// </summary>
    internal sealed class ScrimWindow : Window
    {
        /// <summary>
        /// May be null; a click then does nothing.
        /// </summary>
        private readonly Action _onClick;

        private ScrimWindow(Action onClick)
        {
            _onClick = onClick;
            WindowStyle = WindowStyle.None;
            ResizeMode = ResizeMode.NoResize;
            // Layered transparency is needed for the 50%-alpha black background (128 of 255) to
            // show the owner through it.
            AllowsTransparency = true;
            Background = new SolidColorBrush(Color.FromArgb(128, 0, 0, 0));
            ShowInTaskbar = false;
            // Not activated and not focusable, so the owner keeps focus until the dialog opens on
            // top.
            ShowActivated = false;
            Focusable = false;
            Opacity = 0;
        }

        public static ScrimWindow? Cover(Window owner, Action? onClick = null)
        {
            var bounds = WindowBounds.Of(owner);
            // Null when the owner has no native handle or the rect query fails; callers must
            // handle a missing scrim.
            if (bounds is not Rect r)
            {
                return null;
            }

            // Placed exactly over the owner's outer window rectangle, frame included, in
            // device-independent units.
            var scrim = new ScrimWindow(onClick)
            {
                Owner = owner,
                WindowStartupLocation = WindowStartupLocation.Manual,
                Left = r.Left,
                Top = r.Top,
                Width = r.Width,
                Height = r.Height,
            };
            scrim.Show();
            scrim.BeginAnimation(OpacityProperty, new DoubleAnimation(0, 1, TimeSpan.FromMilliseconds(160)));
            return scrim;
        }

        protected override void OnMouseLeftButtonDown(System.Windows.Input.MouseButtonEventArgs e)
        {
            // Any click on the scrim counts, wherever it lands.
            base.OnMouseLeftButtonDown(e);
            _onClick?.Invoke();
        }
    }

    internal static class WindowBounds
    {
        [StructLayout(LayoutKind.Sequential)]
        private struct NativeRect
        {
            public int Left;
            public int Top;
            public int Right;
            public int Bottom;
        }

        [DllImport("user32.dll")]
        private static extern bool GetWindowRect(nint hWnd, out NativeRect lpRect);

        public static Rect? Of(Window window)
        {
            var hwnd = new System.Windows.Interop.WindowInteropHelper(window).Handle;
            // Zero handle means the window has not been shown yet, so there are no bounds to read.
            if (hwnd == nint.Zero || !GetWindowRect(hwnd, out var r))
            {
                return null;
            }

            // WPF's Left/Top/Width are in device-independent pixels, but the
            // native rect comes out in physical pixels — divide out the
            // monitor's DPI scale.
            var dpi = VisualTreeHelper.GetDpi(window);
            return new Rect(
                r.Left / dpi.DpiScaleX,
                r.Top / dpi.DpiScaleY,
                (r.Right - r.Left) / dpi.DpiScaleX,
                (r.Bottom - r.Top) / dpi.DpiScaleY);
        }
    }
}
