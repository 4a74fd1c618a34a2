using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using GalteNo.UI.ViewModels;
using WinForms = System.Windows.Forms;

namespace GalteNo.UI.Views;

/// <summary>
/// The tray icon's command menu, shown as a window of its own. Escape or losing activation closes it.
/// </summary>
public partial class TrayMenuWindow
{
    private bool _closing;

    public TrayMenuWindow(TrayMenuViewModel viewModel)
    {
        InitializeComponent();
        DataContext = viewModel;

        PreviewKeyDown += (_, e) =>
        {
            if (e.Key == Key.Escape)
            {
                CloseOnce();
                e.Handled = true;
            }
        };

        Deactivated += (_, _) => CloseOnce();
    }

    /// <summary>
    /// Places the menu so that its right edge is at <paramref name="screenPoint"/>: above the point
    /// when it lies in the lower half of the monitor, below it otherwise, clamped onto the monitor's
    /// work area.
    ///
    /// The menu is first shown off-screen so that its real size is known before it is placed.
    /// </summary>
    public void ShowAt(System.Drawing.Point screenPoint)
    {
        // Showing it far off-screen first gives real ActualWidth and ActualHeight without a
        // visible jump.
        Left = -10000;
        Top = -10000;
        Show();
        UpdateLayout();

        // The point and work area are in physical pixels while Left and Top are in
        // device-independent units, so sizes are scaled up here and the result scaled back down;
        // e.g. at 150 %, a 200-unit menu spans 300 pixels.
        var dpi = VisualTreeHelper.GetDpi(this);
        var screen = WinForms.Screen.FromPoint(screenPoint).WorkingArea;
        var width = ActualWidth * dpi.DpiScaleX;
        var height = ActualHeight * dpi.DpiScaleY;

        // The right edge sits at the point, then the whole menu is kept inside the work area
        // horizontally.
        var x = Math.Clamp(screenPoint.X - width, screen.Left, screen.Right - width);
        // In the lower half the menu opens upward so it does not run off the bottom edge near a
        // taskbar tray.
        var y = screenPoint.Y > screen.Top + screen.Height / 2
            ? Math.Clamp(screenPoint.Y - height, screen.Top, screen.Bottom - height)
            : Math.Clamp(screenPoint.Y, screen.Top, screen.Bottom - height);

        Left = x / dpi.DpiScaleX;
        Top = y / dpi.DpiScaleY;
        // Activation is needed so that losing it later raises Deactivated and closes the menu.
        Activate();
    }

    /// <summary>Closing is requested from several places (a pick, losing activation, Escape); only the first counts.</summary>
    public void CloseOnce()
    {
        // Close itself deactivates the window, which would call back in here; the flag stops that
        // re-entry.
        if (_closing)
        {
            return;
        }

        _closing = true;
        Close();
    }
}
