/*
 * Base window for the app's dialogs: it fixes chrome and right-to-left layout, exposes header,
 * footer and status values as dependency properties for the style's template, and shows dialogs
 * modally through PlaceOver. PlaceOver picks an owner in turn (the last visible ModalWindow, else
 * the visible main window under a scrim, else none) and calls ShowDialog. Closing requests from
 * the close button and Escape go through the overridable RequestClose and end in Finish, which
 * sets DialogResult or falls back to Close. OnApplyTemplate hooks the template's close, maximize
 * and header parts, and Loaded plays a fade-and-lift entrance.
 */
using System;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using Wpf.Ui.Controls;
using GalteNo.UI.Services;

namespace GalteNo.UI.Views.Modal
{
    public class ModalWindow : FluentWindow
    {
        /// <summary>
        /// The style is looked up by key as a dynamic resource, so it applies once the key
        /// resolves; its template supplies the PART_ elements the other methods look for.
        /// </summary>
        public ModalWindow()
        {
            SetResourceReference(StyleProperty, "ModalWindowStyle");
            WindowStyle = WindowStyle.None;
            ResizeMode = ResizeMode.NoResize;
            ShowInTaskbar = false;
            AllowsTransparency = false;
            FlowDirection = FlowDirection.RightToLeft;
            WindowStartupLocation = WindowStartupLocation.CenterOwner;
            Icon = BrandIcons.WindowIcon(BrandIcons.Theme);

            Loaded += (_, _) => PlayEntrance();
            // Escape closes only while the close button is meant to show, and goes through
            // RequestClose so a subclass decides the result; marking it handled keeps the key from
            // reaching controls inside.
            PreviewKeyDown += (_, e) =>
            {
                if (e.Key == Key.Escape && ShowCloseButton)
                {
                    RequestClose();
                    e.Handled = true;
                }
            };
        }

        public static readonly DependencyProperty HeaderIconProperty = DependencyProperty.Register(
            nameof(HeaderIcon),
            typeof(SymbolRegular),
            typeof(ModalWindow),
            new PropertyMetadata(default(SymbolRegular)));

        public static readonly DependencyProperty HeaderTitleProperty = DependencyProperty.Register(
            nameof(HeaderTitle),
            typeof(string),
            typeof(ModalWindow),
            new PropertyMetadata(string.Empty));

        public static readonly DependencyProperty HeaderSubtitleProperty = DependencyProperty.Register(
            nameof(HeaderSubtitle),
            typeof(string),
            typeof(ModalWindow),
            new PropertyMetadata(string.Empty));

        /// <summary>A dialog's own header, shown in place of the icon and title row when set.</summary>
        public static readonly DependencyProperty HeaderProperty = DependencyProperty.Register(
            nameof(Header),
            typeof(object),
            typeof(ModalWindow),
            new PropertyMetadata(null));

        public static readonly DependencyProperty FooterProperty = DependencyProperty.Register(
            nameof(Footer),
            typeof(object),
            typeof(ModalWindow),
            new PropertyMetadata(null));

        public static readonly DependencyProperty ShowFooterFadeProperty = DependencyProperty.Register(
            nameof(ShowFooterFade),
            typeof(bool),
            typeof(ModalWindow),
            new PropertyMetadata(false));

        public static readonly DependencyProperty ShowCloseButtonProperty = DependencyProperty.Register(
            nameof(ShowCloseButton),
            typeof(bool),
            typeof(ModalWindow),
            new PropertyMetadata(true));

        public static readonly DependencyProperty CanMaximizeProperty = DependencyProperty.Register(
            nameof(CanMaximize),
            typeof(bool),
            typeof(ModalWindow),
            new PropertyMetadata(false));

        public bool CanMaximize
        {
            get => (bool)GetValue(CanMaximizeProperty);
            set => SetValue(CanMaximizeProperty, value);
        }

        public bool IsFullScreen => _maximized;

        /// <summary>
        /// Switches the dialog between its fitted size and the work area:
        /// drop SizeToContent and the size limits, then size to the work area,
        /// remembering the fit before.
        /// </summary>
        public void ToggleFullScreen()
        {
            // Entering full screen saves position, actual size, sizing mode and height cap before
            // they are overwritten. With a work area at 0,0 sized 1920 by 1040, the window lands
            // at 8,8 sized 1904 by 1024, an 8-unit margin on each side.
            if (!_maximized)
            {
                _restoreBounds = new Rect(Left, Top, ActualWidth, ActualHeight);
                _restoreSizeToContent = SizeToContent;
                _restoreMaxHeight = MaxHeight;

                var work = SystemParameters.WorkArea;
                // Manual sizing and unlimited caps keep neither content sizing nor the saved
                // height cap from holding the window below the work-area size.
                SizeToContent = SizeToContent.Manual;
                MaxHeight = double.PositiveInfinity;
                MaxWidth = double.PositiveInfinity;
                Left = work.Left + 8;
                Top = work.Top + 8;
                Width = work.Width - 16;
                Height = work.Height - 16;
                _maximized = true;
            }
            else
            {
                // When leaving full screen, a window that sized to content gets Height NaN so its
                // content decides the height again, and only a Manual window returns to the saved
                // height; the sizing mode is restored after the sizes are set.
                MaxHeight = _restoreMaxHeight;
                Width = _restoreBounds.Width;
                Height = _restoreSizeToContent == SizeToContent.Manual
                    ? _restoreBounds.Height
                    : double.NaN;
                SizeToContent = _restoreSizeToContent;
                Left = _restoreBounds.Left;
                Top = _restoreBounds.Top;
                _maximized = false;
            }

            // The maximize glyph and tooltip are refreshed to match the new state.
            ShowMaximizeSymbol();
        }

        /// <summary>
        /// _maximized tells which way the next ToggleFullScreen goes, the three _restore fields
        /// hold the fit saved on entry, and _maximizeButton is the template's maximize part, null
        /// until OnApplyTemplate finds one.
        /// </summary>
        private bool _maximized;
        private Rect _restoreBounds;
        private SizeToContent _restoreSizeToContent;
        private double _restoreMaxHeight;
        private System.Windows.Controls.Button? _maximizeButton;

        private void ShowMaximizeSymbol()
        {
            // Does nothing before the template supplies the button; FindResource throws if the
            // TextSecondaryBrush resource cannot be found.
            if (_maximizeButton is not null)
            {
                _maximizeButton.Content = new SymbolIcon
                {
                    Symbol = _maximized ? SymbolRegular.FullScreenMinimize24 : SymbolRegular.FullScreenMaximize24,
                    FontSize = 16,
                    Foreground = (Brush)FindResource("TextSecondaryBrush"),
                };
                _maximizeButton.ToolTip = _maximized ? "بازگشت به اندازه‌ی قبل" : "تمام صفحه";
            }
        }

        public SymbolRegular HeaderIcon
        {
            get => (SymbolRegular)GetValue(HeaderIconProperty);
            set => SetValue(HeaderIconProperty, value);
        }

        public string HeaderTitle
        {
            get => (string)GetValue(HeaderTitleProperty);
            set => SetValue(HeaderTitleProperty, value);
        }

        public string HeaderSubtitle
        {
            get => (string)GetValue(HeaderSubtitleProperty);
            set => SetValue(HeaderSubtitleProperty, value);
        }

        public object? Header
        {
            get => GetValue(HeaderProperty);
            set => SetValue(HeaderProperty, value);
        }

        public object? Footer
        {
            get => GetValue(FooterProperty);
            set => SetValue(FooterProperty, value);
        }

        public bool ShowFooterFade
        {
            get => (bool)GetValue(ShowFooterFadeProperty);
            set => SetValue(ShowFooterFadeProperty, value);
        }

        public bool ShowCloseButton
        {
            get => (bool)GetValue(ShowCloseButtonProperty);
            set => SetValue(ShowCloseButtonProperty, value);
        }

        /// <summary>
        /// The coerce callback turns null into an empty string, so the stored value is never null
        /// even when set through SetValue or a binding rather than the property setter.
        /// </summary>
        public static readonly DependencyProperty StatusTextProperty = DependencyProperty.Register(
            nameof(StatusText),
            typeof(string),
            typeof(ModalWindow),
            new PropertyMetadata(string.Empty, null, (_, value) => value ?? string.Empty));

        public static readonly DependencyProperty StatusKindProperty = DependencyProperty.Register(
            nameof(StatusKind),
            typeof(ModalStatusKind),
            typeof(ModalWindow),
            new PropertyMetadata(ModalStatusKind.Info));

        public string StatusText
        {
            get => (string)GetValue(StatusTextProperty);
            set => SetValue(StatusTextProperty, value ?? string.Empty);
        }

        public ModalStatusKind StatusKind
        {
            get => (ModalStatusKind)GetValue(StatusKindProperty);
            set => SetValue(StatusKindProperty, value);
        }

        /// <summary>Shows this window modally, placed as <see cref="PlaceOver(Window)"/> places it.</summary>
        public bool? PlaceOver() => PlaceOver(this);

        /// <summary>
        /// The owner decides where the dialog is centred and which window stays blocked below it.
        /// The result is ShowDialog's; with no Application.Current both owner branches are skipped
        /// and the dialog is centred on screen with no owner.
        /// </summary>
        public static bool? PlaceOver(Window window)
        {
            ArgumentNullException.ThrowIfNull(window);

            // Stacks on the last visible ModalWindow in the application's window list, so a dialog
            // opened from another dialog sits over it; the window itself is excluded so it is
            // never made its own owner.
            var parent = Application.Current?.Windows.OfType<ModalWindow>()
                .LastOrDefault(w => w.IsVisible && !ReferenceEquals(w, window));

            if (parent is not null)
            {
                window.Owner = parent;
                window.WindowStartupLocation = WindowStartupLocation.CenterOwner;
                try
                {
                    return window.ShowDialog();
                }
                finally
                {
                    // Runs even if ShowDialog throws, handing activation back to the dialog below.
                    parent.Activate();
                }
            }

            var main = Application.Current?.MainWindow;
            // The main window is used only while it is visible and not minimized; a scrim dims it
            // for as long as the dialog is open.
            if (main is not null && main.IsVisible && main.WindowState != WindowState.Minimized && !ReferenceEquals(main, window))
            {
                var scrim = ScrimWindow.Cover(main);
                // Cover returns null when the main window has no handle or its native rect cannot
                // be read, and then the main window itself becomes the owner.
                window.Owner = (Window?)scrim ?? main;
                window.WindowStartupLocation = WindowStartupLocation.CenterOwner;
                try
                {
                    return window.ShowDialog();
                }
                finally
                {
                    // The scrim is closed before the main window is re-activated, on success or
                    // exception.
                    scrim?.Close();
                    main.Activate();
                }
            }

            window.WindowStartupLocation = WindowStartupLocation.CenterScreen;
            return window.ShowDialog();
        }

        /// <summary>
        /// Default close path for the close button and Escape, reporting false; subclasses override
        /// it to record their own answer.
        /// </summary>
        protected virtual void RequestClose() => Finish(false);

        /// <summary>
        /// Setting DialogResult closes a window shown with ShowDialog and becomes its return value;
        /// on a window not shown that way it throws InvalidOperationException, so the window is
        /// closed plainly instead.
        /// </summary>
        protected void Finish(bool result)
        {
            try
            {
                DialogResult = result;
            }
            catch (InvalidOperationException)
            {
                Close();
            }
        }

        private void PlayEntrance()
        {
            // Without a PART_ModalRoot template part the window appears with no entrance
            // animation.
            if (GetTemplateChild("PART_ModalRoot") is not FrameworkElement modalRoot)
            {
                return;
            }

            // The root starts transparent and 10 units low, then fades in over 190 ms and rises
            // over 240 ms on the same ease-out curve.
            var lift = new TranslateTransform(0, 10);
            modalRoot.RenderTransform = lift;
            modalRoot.Opacity = 0;
            var ease = new CubicEase { EasingMode = EasingMode.EaseOut };
            modalRoot.BeginAnimation(OpacityProperty, new DoubleAnimation(0, 1, TimeSpan.FromMilliseconds(190))
            {
                EasingFunction = ease,
            });
            lift.BeginAnimation(TranslateTransform.YProperty, new DoubleAnimation(10, 0, TimeSpan.FromMilliseconds(240))
            {
                EasingFunction = ease,
            });
        }

        public override void OnApplyTemplate()
        {
            base.OnApplyTemplate();

            // Each template part is optional; a template lacking one leaves that feature unwired.
            if (GetTemplateChild("PART_ModalClose") is System.Windows.Controls.Button closeButton)
            {
                closeButton.Click += (_, _) => RequestClose();
            }

            if (GetTemplateChild("PART_ModalMaximize") is System.Windows.Controls.Button maximizeButton)
            {
                _maximizeButton = maximizeButton;
                maximizeButton.Click += (_, _) => ToggleFullScreen();
                // Sets the initial glyph now that the button exists.
                ShowMaximizeSymbol();
            }

            if (GetTemplateChild("PART_ModalHeader") is UIElement header)
            {
                header.MouseLeftButtonDown += (_, e) =>
                {
                    // DragMove throws unless the left button is down, so it runs only on a press.
                    if (e.ButtonState == MouseButtonState.Pressed)
                    {
                        DragMove();
                    }
                };
            }

        }
    }
}
