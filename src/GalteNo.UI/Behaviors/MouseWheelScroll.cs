using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace GalteNo.UI.Behaviors;

/// <summary>
/// Attached property that makes a ScrollViewer scroll a fixed step per mouse
/// wheel notch, accumulating the remainder of fractional (precision-wheel or
/// trackpad) deltas, and lets the page scroll with the arrow, paging, Home and
/// End keys when no text box has the keyboard focus.
/// </summary>
public static class MouseWheelScroll
{
    public static readonly DependencyProperty IsEnabledProperty =
        DependencyProperty.RegisterAttached(
            "IsEnabled",
            typeof(bool),
            typeof(MouseWheelScroll),
            new PropertyMetadata(false, OnIsEnabledChanged));

    /// <summary>
    /// One standard notch of 120 moves 48 pixels.
    /// </summary>
    private const double PixelsPerNotch = 48;
    private const double NotchDelta = 120;
    private const double KeyboardStep = 48;

    private static readonly DependencyProperty PendingDeltaProperty =
        DependencyProperty.RegisterAttached(
            "PendingDelta",
            typeof(double),
            typeof(MouseWheelScroll),
            new PropertyMetadata(0.0));

    public static bool GetIsEnabled(DependencyObject obj) => (bool)obj.GetValue(IsEnabledProperty);

    public static void SetIsEnabled(DependencyObject obj, bool value) => obj.SetValue(IsEnabledProperty, value);

    private static void OnIsEnabledChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        if (d is not ScrollViewer sv)
        {
            return;
        }

        sv.PreviewMouseWheel -= OnPreviewMouseWheel;
        sv.PreviewKeyDown -= OnPreviewKeyDown;
        // Detach every handler first so re-enabling never attaches twice.
        sv.MouseEnter -= OnMouseEnter;

        if (e.NewValue is not true)
        {
            sv.PanningMode = PanningMode.None;
            return;
        }

        sv.PreviewMouseWheel += OnPreviewMouseWheel;
        sv.PreviewKeyDown += OnPreviewKeyDown;
        sv.MouseEnter += OnMouseEnter;

        // Focusable so the page can take the keyboard for the arrow keys.
        sv.Focusable = true;
        sv.FocusVisualStyle = null;

        // Vertical touch panning alongside the wheel handling.
        sv.PanningMode = PanningMode.VerticalOnly;
        // Near-zero deceleration stops touch panning almost as soon as the finger lifts.
        sv.PanningDeceleration = 0.001;
        sv.PanningRatio = 1;
    }

    private static void OnMouseEnter(object sender, MouseEventArgs e)
    {
        if (sender is ScrollViewer sv && !sv.IsKeyboardFocusWithin)
        {
            // Keep the page keyboard-scrollable once the pointer rested over
            // it. Never touch focus while a viewer is keyboard-focused, or
            // an element inside would lose it.
            sv.Focus();
        }
    }

    private static void OnPreviewMouseWheel(object sender, MouseWheelEventArgs e)
    {
        if (sender is not ScrollViewer sv)
        {
            return;
        }

        // Shift-wheel is left unhandled so it bubbles to a horizontal strip inside the page.
        if ((Keyboard.Modifiers & ModifierKeys.Shift) != 0)
        {
            // Reserved for horizontal strips.
            return;
        }

        // A leftover fraction from earlier events is added in, so small trackpad deltas eventually
        // add up to a pixel.
        double pending = (double)sv.GetValue(PendingDeltaProperty) + e.Delta;
        double actual = pending / NotchDelta * PixelsPerNotch;
        double step = System.Math.Truncate(actual);

        // Stores the unscrolled fraction back in delta units; a delta of 3 gives 1.2 pixels,
        // scrolls 1 and keeps 0.5.
        sv.SetValue(PendingDeltaProperty, (actual - step) * NotchDelta / PixelsPerNotch);
        if (step != 0)
        {
            sv.ScrollToVerticalOffset(sv.VerticalOffset - step);
        }

        // Handled even when no pixel moved, so the default coarse scroll never also runs.
        e.Handled = true;
    }

    private static void OnPreviewKeyDown(object sender, KeyEventArgs e)
    {
        if (sender is not ScrollViewer sv)
        {
            return;
        }

        // Only TextBox is exempt; other focused controls lose these keys to page scrolling.
        if (Keyboard.FocusedElement is TextBox)
        {
            return;
        }

        switch (e.Key)
        {
            case Key.Down:
                sv.ScrollToVerticalOffset(sv.VerticalOffset + KeyboardStep);
                break;
            case Key.Up:
                sv.ScrollToVerticalOffset(sv.VerticalOffset - KeyboardStep);
                break;
            case Key.PageDown:
                sv.ScrollToVerticalOffset(sv.VerticalOffset + sv.ViewportHeight);
                break;
            case Key.PageUp:
                sv.ScrollToVerticalOffset(sv.VerticalOffset - sv.ViewportHeight);
                break;
            case Key.Home:
                sv.ScrollToTop();
                break;
            case Key.End:
                sv.ScrollToBottom();
                break;
            default:
                // Other keys stay unhandled so they still reach the focused element.
                return;
        }

        e.Handled = true;
    }
}
