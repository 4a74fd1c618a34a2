using System;
using System.Windows;
using System.Windows.Forms;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using GalteNo.AppServices;
using GalteNo.UI.Services;
using GalteNo.UI.ViewModels;
using Application = System.Windows.Application;
using Forms = System.Windows.Forms;

namespace GalteNo.UI;

/// <summary>
/// Main launcher host window.
/// Coordinates between MainViewModel and WPF.
/// Owns the tray icon and close/minimize behavior.
/// </summary>
public partial class MainWindow : IDisposable
{
    /// <summary>
    /// Set only by the exit paths; once true, the next Closing event disposes the tray icon and
    /// lets the window close instead of hiding it.
    /// </summary>
    private bool _isExiting;

    private readonly ILauncherPreferencesService _preferences;
    private Forms.NotifyIcon? _trayIcon;
    private readonly TrayMenuService _trayMenu;
    /// <summary>
    /// Cleared as soon as a click consumes it, so each balloon runs its action at most once.
    /// </summary>
    private Action? _balloonAction; // called when the open balloon tip is clicked
    
    public MainWindow(
        MainViewModel viewModel,
        ILauncherPreferencesService preferences,
        NotificationBellViewModel bell,
        AttentionCenterViewModel attention,
        TrayMenuService trayMenu)
    {
        _preferences = preferences;
        _trayMenu = trayMenu;

        InitializeComponent();

        DataContext = viewModel;
        BellButton.DataContext = bell;
        AttentionButton.DataContext = attention;

        // Mouse back / forward for in-app navigation.
        PreviewMouseDown += (_, e) =>
        {
            if (DataContext is MainViewModel vm &&
                e.ChangedButton is MouseButton.XButton1 or MouseButton.XButton2)
            {
                (e.ChangedButton == MouseButton.XButton1 ? vm.GoBackCommand : vm.GoForwardCommand).Execute(null);
                // Marking the event handled keeps the X buttons from reaching controls under the
                // pointer after navigating.
                e.Handled = true;
            }
        };

        Closing += OnClosing;
        StateChanged += OnStateChanged;
        // The window handle does not exist before SourceInitialized, so the minimum size cannot be
        // read from the screen any earlier.
        SourceInitialized += (_, _) => ApplyMinimumSize();
        // Moving to another monitor changes the working area, so the limits are worked out again.
        LocationChanged += (_, _) => ApplyMinimumSize();
        DpiChanged += (_, _) => ApplyMinimumSize();

        InitializeTrayIcon();

        // Reload the tray icon whenever the brand icons change.
        BrandIcons.Track(this, ApplyBrandIcons);
    }

    // ---------- Title bar ----------
    private void OnTitleBarMouseDown(object sender, MouseButtonEventArgs e)
    {
        // Don't drag when clicking the title bar buttons.
        if (e.OriginalSource is not System.Windows.Controls.Grid and not System.Windows.Controls.TextBlock and not System.Windows.Controls.StackPanel)
            return;

        // Checked before DragMove, because a double click must toggle maximize rather than start a
        // drag.
        if (e.ClickCount == 2)
        {
            ToggleMaximize();
            return;
        }

        if (e.ButtonState == MouseButtonState.Pressed)
            DragMove();
    }

    private void OnTitleBarRightClick(object sender, MouseButtonEventArgs e)
    {
        // GetPosition gives window-relative units, and PointToScreen turns them into the screen
        // point the system menu expects.
        SystemCommands.ShowSystemMenu(this, PointToScreen(e.GetPosition(this)));
    }

    private void OnMinimizeClick(object sender, RoutedEventArgs e) => WindowState = WindowState.Minimized;
    private void OnMaximizeClick(object sender, RoutedEventArgs e) => ToggleMaximize();
    private void OnCloseClick(object sender, RoutedEventArgs e) => Close();

    private void ToggleMaximize()
    {
        WindowState = WindowState == WindowState.Maximized ? WindowState.Normal : WindowState.Maximized;
    }

    private void ApplyBrandIcons()
    {
        if (_trayIcon is not null)
        {
            _trayIcon.Icon = LoadTrayIcon();
        }
    }

    // ---------- Adaptive minimum size ----------
    // The minimum size follows the working area of the current screen, so the
    // window can always be shrunk to fit on small displays.
    private void ApplyMinimumSize()
    {
        var hwnd = new WindowInteropHelper(this).Handle;
        // Before the handle exists there is no screen to measure, so the current limits are kept.
        if (hwnd == System.IntPtr.Zero)
        {
            return;
        }

        // The working area is in device pixels; dividing by the DPI scale turns it into WPF units,
        // so 1920 px at 150% gives 1280.
        var work = Forms.Screen.FromHandle(hwnd).WorkingArea;
        var dpi = VisualTreeHelper.GetDpi(this);
        var (minWidth, minHeight) = WindowSizing.MinimumFor(
            work.Width / dpi.DpiScaleX, work.Height / dpi.DpiScaleY);

        MinWidth = minWidth;
        MinHeight = minHeight;

        // A maximized or minimized window keeps its size, and only a normal window is grown to the
        // new minimum.
        if (WindowState == WindowState.Normal)
        {
            if (Width < minWidth) Width = minWidth;
            if (Height < minHeight) Height = minHeight;
        }
    }

    // ---------- Tray ----------
    /// <summary>Shows a Windows notification-area balloon, optionally running
    /// an action when it's clicked.</summary>
    public void ShowTrayNotification(string title, string message, ToolTipIcon icon, Action? onClick = null)
    {
        // Setting this replaces any earlier action, so clicking an older balloon runs the newest
        // action.
        _balloonAction = onClick;
        // The tip asks for 5000 ms; with no tray icon the action is still stored but never runs.
        _trayIcon?.ShowBalloonTip(5000, title, message, icon);
    }

    // The tray icon is the brand icon for the current theme. Falls back to the
    // generic app icon if the resource is missing.
    private static System.Drawing.Icon LoadTrayIcon()
    {
        try
        {
            // Disposing the stream after building the icon assumes the Icon keeps its own copy of
            // the data.
            using var stream = Application.GetResourceStream(BrandIcons.IcoUri(BrandIcons.Theme))?.Stream;
            if (stream is not null)
            {
                return new System.Drawing.Icon(stream);
            }
        }
        catch (Exception ex) when (ex is System.IO.IOException or System.ArgumentException)
        {
            // Fall through to the generic application icon below.
        }

        // Used both when the resource is missing and when it cannot be read or parsed.
        return System.Drawing.SystemIcons.Application;
    }

    private void InitializeTrayIcon()
    {
        _trayIcon = new Forms.NotifyIcon
        {
            Icon = LoadTrayIcon(),
            Text = "GalteNo",
            Visible = true
        };

        _trayIcon.MouseUp += (_, e) =>
        {
            if (e.Button == MouseButtons.Right)
            {
                // Fire-and-forget.
                _ = _trayMenu.ShowAsync(RestoreFromTray, ExitApplication);
            }
        };

        _trayIcon.DoubleClick += (_, __) => RestoreFromTray();

        // Clicking a balloon restores the window and runs its action.
        _trayIcon.BalloonTipClicked += (_, __) =>
        {
            var action = _balloonAction;
            _balloonAction = null;
            // A balloon shown with no action does nothing when clicked and leaves the window
            // hidden.
            if (action is not null)
            {
                RestoreFromTray();
                action();
            }
        };
    }

    // ---------- Window events ----------
    private void OnClosing(object? sender, System.ComponentModel.CancelEventArgs e)
    {
        if (_isExiting)
        {
            // This is the real close, reached after Shutdown; the window is not hidden again.
            Dispose();
            return;
        }

        if (!_preferences.Current.CloseToTray)
        {
            // Real exit
            _isExiting = true;
            Application.Current.Shutdown();
            return;
        }
		
        // Close-to-tray: the close is cancelled and the window hidden while the tray icon stays.
        e.Cancel = true;
        Hide();
    }

    private void OnStateChanged(object? sender, EventArgs e)
    {
        MaximizeIcon.Symbol = WindowState == WindowState.Maximized
            ? Wpf.Ui.Controls.SymbolRegular.SquareMultiple24
            : Wpf.Ui.Controls.SymbolRegular.Square24;
    }

    // ---------- Tray menu ----------
    public void RestoreFromTray()
    {
        Show();
        // Show alone would leave a minimized window minimized.
        WindowState = WindowState.Normal;
        Activate();
    }

    /// <summary>Closes the window for a staged-update handoff.</summary>
    public void ExitForUpdate() => ExitApplication();

    private void ExitApplication()
    {
        _isExiting = true;
        Application.Current.Shutdown();
    }

    public void Dispose()
    {
        _trayIcon?.Dispose();
        _trayIcon = null;
        // The class has no finalizer; the tray icon is the only resource freed here.
        GC.SuppressFinalize(this);
    }
}
