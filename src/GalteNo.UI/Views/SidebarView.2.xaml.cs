/*
 * Shows a hover or keyboard flyout over a narrow sidebar rail, unless the sidebar is pinned, in
 * which case the rail itself widens and expands in place. Opening shows a popup whose opacity-mask
 * gradient slides from rail width to overlay width while a backdrop fades in; closing plays the
 * reverse and then hides the popup. A 100 ms timer closes the flyout once the pointer and focus
 * have been away for a second. Window deactivation, moves, resizes, state changes and unloading
 * close it at once. _animationVersion discards completions from superseded animations, and
 * _closing marks a close in progress so that Open can reverse it.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using GalteNo.UI.ViewModels;
using Wpf.Ui.Controls;

namespace GalteNo.UI.Views
{
    public partial class SidebarView : UserControl
    {
        private const double PanelWidth = 240;
        private const double RailWidth = 68;
        /// <summary>
        /// Mask offsets are widths divided by this, so RailWidth maps to 68/340 = 0.2 and
        /// OverlayWidth maps to 1.0.
        /// </summary>
        private const double OverlayWidth = 340;
        private const double OpenMs = 380;
        private const double CloseMs = 450;

        private static readonly TimeSpan CloseDelay = TimeSpan.FromSeconds(1);
        /// <summary>
        /// Runs only while the flyout is open: Open starts it and Close stops it, so a close
        /// happens between 1.0 and 1.1 s after the pointer leaves.
        /// </summary>
        private readonly DispatcherTimer _leaveTimer = new() { Interval = TimeSpan.FromMilliseconds(100) };

        private MainViewModel? _viewModel;
        private Window? _window;
        /// <summary>
        /// Width of the transparent ramp that follows the solid part of the reveal mask, 70/340 ≈
        /// 0.21 as an offset.
        /// </summary>
        private const double SoftEdge = 70;
        /// <summary>
        /// Bumped by every Animate call and every immediate Close; a Completed handler whose
        /// captured value no longer matches does nothing.
        /// </summary>
        private int _animationVersion;
        private bool _closing;
        /// <summary>
        /// Time the pointer and focus were first seen away from the flyout; null while either is
        /// inside.
        /// </summary>
        private DateTime? _awaySince;
        /// <summary>
        /// Set after a keyboard open so that focus inside the popup counts as presence; Open resets
        /// it, so it must be set after calling Open.
        /// </summary>
        private bool _keyboardOpened;
        private readonly GradientStop _revealSolid = new(Colors.White, 0);
        private readonly GradientStop _revealEdge = new(Color.FromArgb(0, 255, 255, 255), 0);
        /// <summary>
        /// Runs from the right edge (offset 0) to the left, so the opaque part covers the
        /// right-hand width of the popup and then fades out over SoftEdge.
        /// </summary>
        private readonly LinearGradientBrush _reveal = new()
        {
            StartPoint = new(1, 0), EndPoint = new(0, 0),
        };

        public SidebarView()
        {
            InitializeComponent();
            _reveal.GradientStops.Add(_revealSolid);
            _reveal.GradientStops.Add(_revealEdge);
            // Starts the mask at rail width so that the first open animates outward from the rail.
            SetReveal(RailWidth);
            RailHost.MouseEnter += OnRailMouseEnter;
            PopupRoot.PreviewKeyDown += OnPopupPreviewKeyDown;
            Loaded += OnLoaded;
            Unloaded += OnUnloaded;
            DataContextChanged += OnDataContextChanged;
            _leaveTimer.Tick += OnLeaveTimerTick;
            // Moving back onto the panel while it is animating closed reverses the close, because
            // Open proceeds when _closing is set.
            Expanded.MouseEnter += (_, _) => { if (_closing) Open(); };
            Expanded.SetValue(SidebarPanel.FadeMaskProperty, BuildItemMask());
        }

        private void OnLoaded(object sender, RoutedEventArgs e)
        {
            // Taken at load because the view has no window before it joins the tree.
            _window = Window.GetWindow(this);
            if (_window is null) return;
            _window.Deactivated += OnWindowChanged;
            _window.LocationChanged += OnWindowChanged;
            _window.SizeChanged += OnWindowChanged;
            _window.StateChanged += OnWindowChanged;
        }

        private void OnUnloaded(object sender, RoutedEventArgs e)
        {
            // The popup is its own top-level window, so it is hidden before the view leaves the
            // tree.
            Close(immediate: true);
            if (_window is null) return;
            _window.Deactivated -= OnWindowChanged;
            _window.LocationChanged -= OnWindowChanged;
            _window.SizeChanged -= OnWindowChanged;
            _window.StateChanged -= OnWindowChanged;
            _window = null;
        }

        private void OnDataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            if (_viewModel is not null)
            {
                _viewModel.PropertyChanged -= OnViewModelPropertyChanged;
                _viewModel.ToggleSidebarRequested -= OnToggleRequested;
            }

            // Any other DataContext gives null, which leaves no handlers attached and makes
            // OnRailMouseEnter refuse to open.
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
            // A missing view model counts as unpinned.
            var pinned = _viewModel?.IsSidebarPinned == true;
            // Dropping any flyout first keeps it from lying over a rail that has just been
            // widened.
            Close(immediate: true);
            RailHost.Width = pinned ? PanelWidth : RailWidth;
            Rail.IsExpanded = pinned;
        }

        private void OnToggleRequested(object? sender, EventArgs e)
        {
            // When pinned, the panel is already expanded in place, so the toggle only moves focus
            // into it.
            if (_viewModel?.IsSidebarPinned == true)
            {
                Rail.FocusFirstItem();
                return;
            }

            // Keyboard has no mouse to leave over the flyout.
            if (ExpandedPopup.IsOpen)
            {
                Close();
                return;
            }

            Open();
            _keyboardOpened = true;
            Expanded.FocusFirstItem();
        }

        private void OnViewModelPropertyChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            if (e.PropertyName == nameof(MainViewModel.CurrentSection))
                return;
            if (e.PropertyName is nameof(MainViewModel.IsSidebarPinned) or nameof(MainViewModel.IsSidebarCollapsed))
                ApplyPinned();
        }

        private void OnShadowMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            Close();
        }

        private void OnWindowChanged(object? sender, EventArgs e)
        {
            Close(immediate: true);
        }

        private void OnRailMouseEnter(object sender, MouseEventArgs e)
        {
            // Hover opens only with a view model that is neither pinned nor collapsed.
            if (_viewModel is not { IsSidebarPinned: false, IsSidebarCollapsed: false }) return;
            // An inactive window does not react to hover.
            if (_window is not { IsActive: true }) return;
            Open();
        }

        private void OnPopupPreviewKeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key != Key.Escape) return;
            Close();
            // Handled, so Escape stops here instead of also reaching handlers further up.
            e.Handled = true;
        }

        private void Open()
        {
            // Before load the rail has no screen position to measure.
            if (!IsLoaded) return;
            // A flyout that is open and not closing is left alone; one that is closing falls
            // through and is reversed.
            if (ExpandedPopup.IsOpen && !_closing) return;

            var topLeft = RailHost.PointToScreen(new Point(0, 0));
            var topRight = RailHost.PointToScreen(new Point(RailHost.ActualWidth, 0));
            // PointToScreen returns device pixels and can mirror X, so the larger X is taken as
            // the right edge; the DPI division turns it into DIPs, e.g. 408 px at 1.5 gives 272 −
            // 340 = −68.
            var railRight = Math.Max(topLeft.X, topRight.X);
            var dpi = VisualTreeHelper.GetDpi(RailHost);
            PopupRoot.Height = RailHost.ActualHeight;
            ExpandedPopup.HorizontalOffset = railRight / dpi.DpiScaleX - OverlayWidth;
            ExpandedPopup.VerticalOffset = Math.Min(topLeft.Y, topRight.Y) / dpi.DpiScaleY;

            // Rebuilt on every open so that it follows the current theme resource.
            Backdrop.Background = BuildBackdrop();
            if (!ExpandedPopup.IsOpen)
            {
                // Only a fresh open resets the mask and backdrop; a reversal keeps their current
                // values so the animation continues from where it is.
                SetReveal(RailWidth);
                PopupRoot.OpacityMask = _reveal;
                Backdrop.Opacity = 0;
                ExpandedPopup.IsOpen = true;
            }

            _closing = false;
            _awaySince = null;
            _keyboardOpened = false;
            Animate(opening: true);
            _leaveTimer.Start();
        }

        private static LinearGradientBrush BuildItemMask()
        {
            // Items stay opaque up to 70% of the panel width and fade to transparent at the right
            // end.
            var mask = new LinearGradientBrush { StartPoint = new(0, 0), EndPoint = new(1, 0) };
            mask.GradientStops.Add(new(Colors.White, 0));
            mask.GradientStops.Add(new(Colors.White, 0.7));
            mask.GradientStops.Add(new(Color.FromArgb(0, 255, 255, 255), 1));
            mask.Freeze();
            return mask;
        }

        private LinearGradientBrush BuildBackdrop()
        {
            // Falls back to black when the resource is missing or is not a solid brush.
            var dark = (TryFindResource("EpicDarkBrush") as SolidColorBrush)?.Color ?? Colors.Black;
            Color Alpha(byte a) => Color.FromArgb(a, dark.R, dark.G, dark.B);
            var fade = new LinearGradientBrush { StartPoint = new(1, 0), EndPoint = new(0, 0) };
            // Nearly opaque over the right 88% and fully transparent at the left end.
            fade.GradientStops.Add(new(Alpha(255), 0.00));
            fade.GradientStops.Add(new(Alpha(250), 0.72));
            fade.GradientStops.Add(new(Alpha(120), 0.88));
            fade.GradientStops.Add(new(Alpha(0), 1.00));
            fade.Freeze();
            return fade;
        }

        private void SetReveal(double width)
        {
            // Running animations would override local values, so they are cleared before the
            // offsets are set.
            _revealSolid.BeginAnimation(GradientStop.OffsetProperty, null);
            _revealEdge.BeginAnimation(GradientStop.OffsetProperty, null);
            _revealSolid.Offset = width / OverlayWidth;
            // For example, 68 gives a solid offset of 0.2 and an edge offset of (68 + 70)/340 ≈
            // 0.41.
            _revealEdge.Offset = (width + SoftEdge) / OverlayWidth;
        }

        private void Animate(bool opening)
        {
            var version = ++_animationVersion;
            var targetWidth = opening ? OverlayWidth : RailWidth;
            // With client-area animation off, the duration is zero: values jump to the end and
            // Completed still fires.
            var duration = TimeSpan.FromMilliseconds(SystemParameters.ClientAreaAnimation ? opening ? OpenMs : CloseMs : 0);
            var easing = new CubicEase { EasingMode = opening ? EasingMode.EaseOut : EasingMode.EaseIn };
            if (opening)
            {
                Expanded.BeginAnimation(SidebarPanel.ContentFadeProperty, null);
                // Opening cancels any content fade-out; closing fades the content within 110 ms,
                // ahead of the mask.
                Expanded.ContentFade = 1;
            }
            else
            {
                Expanded.BeginAnimation(SidebarPanel.ContentFadeProperty, new DoubleAnimation(
                    0,
                    TimeSpan.FromMilliseconds(SystemParameters.ClientAreaAnimation ? 110 : 0))
                { EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut } });
            }

            // Reads the current animated offset, so a reversal halfway through, e.g. at 0.6,
            // animates from 0.6 rather than from the rail width.
            var from = _revealSolid.Offset;
            PopupRoot.OpacityMask = _reveal;
            var mask = new DoubleAnimation(from, targetWidth / OverlayWidth, duration) { EasingFunction = easing, FillBehavior = FillBehavior.HoldEnd };
            var fade = new DoubleAnimation(from + SoftEdge / OverlayWidth, (targetWidth + SoftEdge) / OverlayWidth, duration) { EasingFunction = easing, FillBehavior = FillBehavior.HoldEnd };
            mask.Completed += (_, _) =>
            {
                if (version != _animationVersion) return;
                SetReveal(targetWidth);
                // A finished open drops the mask so the panel shows without a gradient; a finished
                // close hides the popup.
                if (opening)
                    PopupRoot.OpacityMask = null;
                else
                {
                    _closing = false;
                    ExpandedPopup.IsOpen = false;
                }
            };
            _revealSolid.BeginAnimation(GradientStop.OffsetProperty, mask);
            _revealEdge.BeginAnimation(GradientStop.OffsetProperty, fade);
            // No From value, so the backdrop continues from whatever opacity it currently has.
            Backdrop.BeginAnimation(OpacityProperty, new DoubleAnimation(opening ? 1 : 0, duration) { EasingFunction = easing });
        }

        private void Close(bool immediate = false)
        {
            _leaveTimer.Stop();
            if (!ExpandedPopup.IsOpen) return;
            if (immediate)
            {
                // Invalidates any running animation so that its Completed handler cannot act after
                // this point.
                _animationVersion++;
                _closing = false;
                SetReveal(RailWidth);
                Backdrop.BeginAnimation(OpacityProperty, null);
                ExpandedPopup.IsOpen = false;
                return;
            }

            // A close already running is not restarted.
            if (_closing) return;
            _closing = true;
            Animate(opening: false);
        }

        private void OnLeaveTimerTick(object? sender, EventArgs e)
        {
            // Submenu popups (status/theme/language) are independent top-level
            // popups: pointing at one leaves this panel but must not close it.
            if (Expanded.IsMouseOver || Expanded.IsMenuOpen || RailHost.IsMouseOver || (_keyboardOpened && PopupRoot.IsKeyboardFocusWithin))
            {
                _awaySince = null;
                return;
            }

            // The first away tick records the time, and a later tick closes once at least one
            // second has passed.
            _awaySince ??= DateTime.UtcNow;
            if (DateTime.UtcNow - _awaySince.Value >= CloseDelay)
            {
                _awaySince = null;
                Close();
            }
        }
    }
}
