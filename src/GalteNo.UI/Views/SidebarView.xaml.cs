using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using GalteNo.UI.ViewModels;

namespace GalteNo.UI.Views;

// The folding sidebar. When the sidebar is pinned the rail is shown at full
// width. Otherwise it stays a narrow rail: hovering it opens the full panel
// as an overlay, and moving the cursor away closes it back.
public partial class SidebarView : UserControl
{
    /// <summary>
    /// PanelWidth is the pinned rail width, RailWidth the folded one, and OverlayWidth the full
    /// popup. Mask offsets are fractions of OverlayWidth: 68 / 340 = 0.2.
    /// </summary>
    private const double PanelWidth = 240;
    private const double RailWidth = 68;
    private const double OverlayWidth = 340;
    private const double OpenMs = 380;
    private const double CloseMs = 150;
    /// <summary>
    /// The leave poll ticks every 100 ms, so the overlay closes between 400 and 500 ms after the
    /// cursor leaves.
    /// </summary>
    private static readonly TimeSpan CloseDelay = TimeSpan.FromMilliseconds(400);

    private MainViewModel? _viewModel;
    private Window? _window;

    // The light end of the reveal mask is soft, not a step.
    private const double SoftEdge = 70;

    /// <summary>
    /// Animation completions compare against this and do nothing once it has moved on.
    /// </summary>
    private int _animationVersion;
    /// <summary>
    /// True only while a close animation runs. An Open in that window reverses it instead of
    /// starting over.
    /// </summary>
    private bool _closing;
    /// <summary>
    /// Null while the cursor is over the panel, its menu or the rail; otherwise it holds the first
    /// tick it was away.
    /// </summary>
    private DateTime? _awaySince;
    /// <summary>True when the toggle key opened the panel, so focus inside it keeps it open.</summary>
    private bool _keyboardOpened;

    private readonly DispatcherTimer _leaveTimer = new()
    {
        Interval = TimeSpan.FromMilliseconds(100),
    };

    // Every open or close bumps the animation version, and a finished
    // animation from an older version leaves the current one alone.
    private readonly GradientStop _revealSolid = new(Colors.White, 0);
    private readonly GradientStop _revealEdge = new(Color.FromArgb(0, 255, 255, 255), 0);
    private readonly LinearGradientBrush _reveal = new()
    {
        // The mask reads right to left: the RTL content fades in
        // starting from its right edge.
        StartPoint = new Point(1, 0),
        EndPoint = new Point(0, 0),
    };

    public SidebarView()
    {
        InitializeComponent();
        _reveal.GradientStops.Add(_revealSolid);
        _reveal.GradientStops.Add(_revealEdge);
        // The mask starts at rail width so the first open glides out from the rail.
        SetReveal(RailWidth);

        RailHost.MouseEnter += OnRailMouseEnter;
        PopupRoot.PreviewKeyDown += OnPopupPreviewKeyDown;

        Loaded += OnLoaded;
        Unloaded += OnUnloaded;
        DataContextChanged += OnDataContextChanged;

        _leaveTimer.Tick += OnLeaveTimerTick;

        // The expanded panel stays mounted; reaching for the content while
        // it is closing brings it back.
        Expanded.MouseEnter += (_, _) =>
        {
            if (_closing)
                Open();
        };

        Expanded.SetValue(SidebarPanel.FadeMaskProperty, BuildItemMask());
    }

    private void OnLoaded(object sender, RoutedEventArgs e)
    {
        // This is null when the control is not in a window; then no window events are watched.
        _window = Window.GetWindow(this);

        if (_window is not null)
        {
            // The popup is placed in screen coordinates, so any move, resize, state change or loss
            // of focus leaves it stranded; each one closes it at once.
            _window.Deactivated += OnWindowChanged;
            _window.LocationChanged += OnWindowChanged;
            _window.SizeChanged += OnWindowChanged;
            _window.StateChanged += OnWindowChanged;
        }
    }

    private void OnUnloaded(object sender, RoutedEventArgs e)
    {
        // An immediate close also stops the leave poll, so no tick runs after unloading.
        Close(immediate: true);

        if (_window is not null)
        {
            _window.Deactivated -= OnWindowChanged;
            _window.LocationChanged -= OnWindowChanged;
            _window.SizeChanged -= OnWindowChanged;
            _window.StateChanged -= OnWindowChanged;
            _window = null;
        }
    }

    private void OnDataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
    {
        // Detach from the old view model so its toggles and property changes no longer reach this
        // view.
        if (_viewModel is not null)
        {
            _viewModel.PropertyChanged -= OnViewModelPropertyChanged;
            _viewModel.ToggleSidebarRequested -= OnToggleRequested;
        }

        _viewModel = e.NewValue as MainViewModel;

        if (_viewModel is not null)
        {
            _viewModel.PropertyChanged += OnViewModelPropertyChanged;
            _viewModel.ToggleSidebarRequested += OnToggleRequested;
            ApplyPinned();
        }
    }

    private void ApplyPinned()
    {
        var pinned = _viewModel?.IsSidebarPinned ?? false;

        // The overlay was placed against the old rail width, so it is dropped before the width
        // changes.
        Close(immediate: true);

        RailHost.Width = pinned ? PanelWidth : RailWidth;
        Rail.IsExpanded = pinned;
    }

    // While the panel is pinned open every toggle just moves focus into it.
    // Otherwise the key works the overlay: closing an open one, or opening it.
    private void OnToggleRequested(object? sender, EventArgs e)
    {
        if (_viewModel?.IsSidebarPinned ?? false)
        {
            Rail.FocusFirstItem();
            return;
        }

        if (ExpandedPopup.IsOpen)
            Close();
        else
        {
            Open();
            _keyboardOpened = true;
            Expanded.FocusFirstItem();
        }
    }

    private void OnViewModelPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        switch (e.PropertyName)
        {
            case nameof(MainViewModel.IsSidebarPinned):
            case nameof(MainViewModel.IsSidebarCollapsed):
                ApplyPinned();
                break;
        }
    }

    private void OnShadowMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        // The rest of the window is shadowed away; dismiss
        // only. The page beneath stays where it was.
        Close();
    }

    private void OnWindowChanged(object? sender, EventArgs e)
    {
        Close(immediate: true);
    }

    private void OnRailMouseEnter(object sender, MouseEventArgs e)
    {
        // Hover opens only when unpinned, not collapsed, and only in the active window.
        if (_viewModel is { IsSidebarPinned: false, IsSidebarCollapsed: false } && _window is { IsActive: true })
            Open();
    }

    private void OnPopupPreviewKeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Escape)
        {
            Close();
            e.Handled = true;
        }
    }

    private void Open()
    {
        if (!IsLoaded)
            return;

        // If the popup is already open, this call can only be reversing a close that is running.
        var opening = ExpandedPopup.IsOpen;

        if (opening && !_closing)
            return;

        // The popup lives in a window of its own, so it is placed in
        // screen coordinates over the rail it slides out of.
        var topLeft = RailHost.PointToScreen(new Point(0, 0));
        // Under RightToLeft flow the local x axis is mirrored, so Max picks the rail's right edge
        // on screen whichever end maps there.
        var bottomRight = RailHost.PointToScreen(new Point(RailHost.ActualWidth, 0));
        var railRight = Math.Max(topLeft.X, bottomRight.X);
        var dpi = VisualTreeHelper.GetDpi(RailHost);

        PopupRoot.Height = RailHost.ActualHeight;
        // PointToScreen gives device pixels and popup offsets are in device-independent units. At
        // 150%, a right edge at 1360 px is 906.7, so the popup's left sits at 566.7.
        ExpandedPopup.HorizontalOffset = railRight / dpi.DpiScaleX - OverlayWidth;
        ExpandedPopup.VerticalOffset = Math.Min(topLeft.Y, bottomRight.Y) / dpi.DpiScaleY;

        // The backdrop covers everything to the start side of the panel,
        // holding the application hue that weakens ahead of it, so the edge
        // needs no drawn border. It is rebuilt for the live brush, since it
        // must dissolve into the dark surface colour, not be a flat black.
        Backdrop.Background = BuildBackdrop();

        // On a fresh open, the mask and backdrop are reset before the popup shows. A reversed
        // close keeps the mask where it stands.
        if (!opening)
        {
            // The mask starts at the rail's width, so the popup shows no more
            // than the rail when it comes up, and the animations glide from there.
            SetReveal(RailWidth);
            PopupRoot.OpacityMask = _reveal;
            Backdrop.Opacity = 0;
            ExpandedPopup.IsOpen = true;
        }

        // Clearing _closing here stops the leave poll's next Close from being skipped.
        _closing = false;
        _awaySince = null;
        _keyboardOpened = false;
        Animate(opening: true);

        // The popup sits over its own window, so while it is open the cursor
        // leaving the rail no longer reports anything. A poll closes it once
        // the cursor has been off the panel and the rail for a moment.
        _leaveTimer.Start();
    }

    private static LinearGradientBrush BuildItemMask()
    {
        var mask = new LinearGradientBrush
        {
            StartPoint = new Point(0, 0),
            EndPoint = new Point(1, 0),
            GradientStops =
            [
                new(Colors.White, 0),
                // Flat, then a wide fade: an item withdraws from the right
                // as the panel closes, holding full width as long as it can.
                new(Colors.White, 0.7),
                new(Color.FromArgb(0, 255, 255, 255), 1),
            ],
        };
        // Frozen, so the one mask cannot be changed afterwards.
        mask.Freeze();
        return mask;
    }

    private LinearGradientBrush BuildBackdrop()
    {
        // Resolve EpicDarkBrush from the live resources rather than
        // hard-coding it in C#.
        var color = (TryFindResource("EpicDarkBrush") as SolidColorBrush)?.Color ?? Colors.Black;

        Color Alpha(byte a) => Color.FromArgb(a, color.R, color.G, color.B);

        return new LinearGradientBrush
        {
            StartPoint = new Point(1, 0),
            EndPoint = new Point(0, 0),
            GradientStops =
            [
                // Full strength at the panel and beyond.
                new(Alpha(255), 0),
                new(Alpha(250), 0.72),

                // The remaining weakening, beyond the main content:
                // the application hue itself, spent within the overlay.
                new(Alpha(120), 0.88),
                new(Alpha(0), 1),
            ],
        };
    }

    private void SetReveal(double width)
    {
        // Running animations outrank local values on a dependency property,
        // so they are released before the offsets are set.
        _revealSolid.BeginAnimation(GradientStop.OffsetProperty, null);
        _revealEdge.BeginAnimation(GradientStop.OffsetProperty, null);

        // At rail width: solid 68 / 340 = 0.2, edge (68 + 70) / 340 ≈ 0.41. Fully open: 1 and ≈
        // 1.21, past the brush's end.
        _revealSolid.Offset = width / OverlayWidth;
        _revealEdge.Offset = (width + SoftEdge) / OverlayWidth;
    }

    private void Animate(bool opening)
    {
        // Captured so this animation's completion can tell whether it is still the latest.
        var version = ++_animationVersion;
        var targetWidth = opening ? OverlayWidth : RailWidth;

        // WPF reports the preference; it does not enforce it.
        var fast = SystemParameters.ClientAreaAnimation;
        // With client-area animation off, every duration is zero and the mask jumps straight to
        // its end.
        var duration = TimeSpan.FromMilliseconds(fast ? (opening ? OpenMs : CloseMs) : 0);

        // Ease out on opening, ease in on closing.
        var easing = new CubicEase { EasingMode = opening ? EasingMode.EaseOut : EasingMode.EaseIn };

        if (opening)
        {
            // The content shows at once; the mask does the reveal.
            Expanded.BeginAnimation(SidebarPanel.ContentFadeProperty, null);
            Expanded.ContentFade = 1;
        }
        else
        {
            Expanded.BeginAnimation(SidebarPanel.ContentFadeProperty, new DoubleAnimation
            {
                To = 0,
                Duration = TimeSpan.FromMilliseconds(fast ? 50 : 0),
                EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut },
            });
        }

        // The reveal glides from wherever the mask stands now.
        var from = _revealSolid.Offset;

        // A finished open removes the mask, so it is put back before any new glide.
        PopupRoot.OpacityMask = _reveal;

        var solid = new DoubleAnimation(from, targetWidth / OverlayWidth, duration)
        {
            EasingFunction = easing,
            FillBehavior = FillBehavior.HoldEnd,
        };
        // The edge keeps its fixed 70-unit lead over the solid stop throughout.
        var edge = new DoubleAnimation((from + SoftEdge / OverlayWidth), (targetWidth + SoftEdge) / OverlayWidth, duration)
        {
            EasingFunction = easing,
            FillBehavior = FillBehavior.HoldEnd,
        };

        solid.Completed += (_, _) =>
        {
            if (version != _animationVersion)
                return;

            // Swaps the held animation values for plain local ones at the same end point.
            SetReveal(targetWidth);

            if (opening)
                PopupRoot.OpacityMask = null;
            else
            {
                _closing = false;
                ExpandedPopup.IsOpen = false;
            }
        };

        _revealSolid.BeginAnimation(GradientStop.OffsetProperty, solid);
        _revealEdge.BeginAnimation(GradientStop.OffsetProperty, edge);

        Backdrop.BeginAnimation(UIElement.OpacityProperty, new DoubleAnimation(opening ? 1 : 0, duration)
        {
            EasingFunction = easing,
        });
    }

    private void Close(bool immediate = false)
    {
        _leaveTimer.Stop();

        // The poll is stopped even when nothing is open.
        if (!ExpandedPopup.IsOpen)
            return;

        if (immediate)
        {
            // Retire any running animation, so its completion does nothing.
            _animationVersion++;
            _closing = false;
            SetReveal(RailWidth);
            // Releasing the animation returns the backdrop to its local opacity; the next Open
            // sets it to 0 again.
            Backdrop.BeginAnimation(UIElement.OpacityProperty, null);
            ExpandedPopup.IsOpen = false;
            return;
        }

        // A second close during the close animation is ignored rather than restarting it.
        if (_closing)
            return;

        _closing = true;
        Animate(opening: false);
    }

    private void OnLeaveTimerTick(object? sender, EventArgs e)
    {
        // While Expanded.IsMenuOpen holds, the panel stays open even with the cursor off it.
        if (Expanded.IsMouseOver || Expanded.IsMenuOpen || RailHost.IsMouseOver || (_keyboardOpened && PopupRoot.IsKeyboardFocusWithin))
        {
            _awaySince = null;
            return;
        }

        _awaySince ??= DateTime.UtcNow;

        if (DateTime.UtcNow - _awaySince.Value >= CloseDelay)
        {
            _awaySince = null;
            Close();
        }
    }
}
