/*
 * Makes a ScrollViewer act as a horizontal strip. Turning the property on wires up preview mouse
 * handlers for Shift+wheel scrolling and click-drag panning, plus ScrollChanged and SizeChanged
 * handlers that rebuild an edge-fading OpacityMask. Drag progress is kept per viewer in a private
 * attached property: a press records the start point and offset, a move becomes a drag past the
 * threshold and captures the mouse, and a release clears the state and releases capture. Turning
 * the property off detaches every handler and removes the mask.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace GalteNo.UI.Behaviors;

/// <summary>
/// Lets a horizontal strip behave like a ribbon: Shift + mouse wheel scrolls
/// it, a click-and-drag pans it, and its edges fade out where there is more to
/// scroll. Only attach it to genuine horizontal strips, never to a vertically
/// scrolling page.
/// </summary>
public static class HorizontalStrip
{
    /// <summary>
    /// Distance in pixels the pointer must travel from the press point before a press becomes a
    /// drag; shorter movements stay ordinary clicks on the card underneath.
    /// </summary>
    private const double DragThreshold = 6;
    public static readonly DependencyProperty IsEnabledProperty =
        DependencyProperty.RegisterAttached(
            "IsEnabled",
            typeof(bool),
            typeof(HorizontalStrip),
            new PropertyMetadata(false, OnIsEnabledChanged));

    /// <summary>
    /// Holds the drag record for one viewer. It is set only while the left button is down on a
    /// strip that can scroll.
    /// </summary>
    private static readonly DependencyProperty DragStateProperty =
        DependencyProperty.RegisterAttached("DragState", typeof(DragState), typeof(HorizontalStrip));

    public static bool GetIsEnabled(DependencyObject obj) => (bool)obj.GetValue(IsEnabledProperty);

    public static void SetIsEnabled(DependencyObject obj, bool value) => obj.SetValue(IsEnabledProperty, value);

    private static void OnIsEnabledChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        if (d is not ScrollViewer strip)
        {
            return;
        }

        // Each handler is detached before anything else, so setting true twice never subscribes
        // twice; removing a handler that was never added does nothing.
        strip.PreviewMouseWheel -= OnWheel;
        strip.PreviewMouseLeftButtonDown -= OnDown;
        strip.PreviewMouseMove -= OnMove;
        strip.PreviewMouseLeftButtonUp -= OnUp;
        strip.ScrollChanged -= OnScrollChanged;
        strip.SizeChanged -= OnSizeChanged;
        // Any value other than true counts as off. In that case only the handlers and the mask are
        // undone.
        if (e.NewValue is not true)
        {
            strip.OpacityMask = null;
            return;
        }

        // A clipped OpacityMask needs the viewer to bound its own layout box.
        strip.ClipToBounds = true;
        strip.ScrollChanged += OnScrollChanged;
        strip.SizeChanged += OnSizeChanged;

        strip.HorizontalScrollBarVisibility = ScrollBarVisibility.Hidden;
        strip.VerticalScrollBarVisibility = ScrollBarVisibility.Disabled;
        strip.PanningMode = PanningMode.HorizontalOnly;
        strip.PreviewMouseWheel += OnWheel;
        strip.PreviewMouseLeftButtonDown += OnDown;
        strip.PreviewMouseMove += OnMove;
        strip.PreviewMouseLeftButtonUp += OnUp;
    }

    // Fade the cut card out at the viewport edge when there is more to
    // scroll to on that side, instead of stopping at a hard clipped line.
    private static void OnScrollChanged(object sender, ScrollChangedEventArgs e)
        => UpdateEdges((ScrollViewer)sender);

    private static void OnSizeChanged(object sender, SizeChangedEventArgs e)
        => UpdateEdges((ScrollViewer)sender);

    private static void UpdateEdges(ScrollViewer strip)
    {
        double width = strip.ActualWidth;
        if (width <= 0 || strip.ScrollableWidth <= 1)
        {
            // Nothing to scroll: leave it crisp.
            strip.OpacityMask = null;
            return;
        }

        // The fade width is 36 px as a fraction of the viewer, capped at a quarter. A 720 px strip
        // gets 0.05; a 100 px strip gets 0.25 because 0.36 is capped.
        double fade = Math.Min(0.25, 36.0 / width);
        // A 1 px tolerance at each end absorbs fractional offsets, so a strip scrolled fully to
        // one end reads as being at that end.
        bool atStart = strip.HorizontalOffset <= 1;
        bool atEnd = strip.HorizontalOffset >= strip.ScrollableWidth - 1;
        Color opaque = Colors.Black;
        Color clear = Color.FromArgb(0, 0, 0, 0);

        var stops = new GradientStopCollection();
        // Mid-scroll on a 720 px strip, the stops are clear at 0, opaque at 0.05, opaque at 0.95
        // and clear at 1. At the start they become opaque at 0, opaque at 0.95 and clear at 1.
        stops.Add(new GradientStop(atStart ? opaque : clear, 0));
        if (!atStart)
        {
            stops.Add(new GradientStop(opaque, fade));
        }

        if (!atEnd)
        {
            stops.Add(new GradientStop(opaque, 1 - fade));
        }

        stops.Add(new GradientStop(atEnd ? opaque : clear, 1));

        // The points are in the brush's default relative units, so the gradient spans the viewer's
        // full width from left to right.
        strip.OpacityMask = new LinearGradientBrush(
            stops,
            new System.Windows.Point(0, 0),
            new System.Windows.Point(1, 0));
    }

    private static void OnWheel(object sender, MouseWheelEventArgs e)
    {
        // Without Shift the wheel event passes through untouched, so an enclosing page still
        // scrolls vertically.
        if (sender is ScrollViewer strip
            && (Keyboard.Modifiers & ModifierKeys.Shift) != 0
            && strip.ScrollableWidth > 0)
        {
            // Scroll by the raw wheel delta so trackpads stay smooth.
            strip.ScrollToHorizontalOffset(strip.HorizontalOffset - e.Delta);
            // Marking the event handled keeps the enclosing page from also scrolling on the same
            // wheel turn.
            e.Handled = true;
        }
    }

    private static void OnDown(object sender, MouseButtonEventArgs e)
    {
        if (sender is ScrollViewer strip && strip.ScrollableWidth > 0)
        {
            // The press is neither handled nor captured here, so buttons inside the strip still
            // receive their click.
            strip.SetValue(
                DragStateProperty,
                new DragState(e.GetPosition(strip).X, strip.HorizontalOffset));
        }
    }

    private static void OnMove(object sender, MouseEventArgs e)
    {
        if (sender is not ScrollViewer strip
            || strip.GetValue(DragStateProperty) is not DragState drag)
        {
            return;
        }

        // If the button is no longer down, the release was missed (for example, it happened
        // outside the strip), so the stale drag is dropped.
        if (e.LeftButton != MouseButtonState.Pressed)
        {
            strip.ClearValue(DragStateProperty);
            return;
        }

        // The delta is positive when the pointer moves left, so the content follows the pointer.
        // For example, a press at X 200 with offset 50 and a move to X 150 gives delta 50 and
        // offset 100.
        double delta = drag.StartX - e.GetPosition(strip).X;
        if (!drag.Dragging && Math.Abs(delta) < DragThreshold)
        {
            return; // small shakes are ordinary clicks
        }

        // Capture is taken once, on the first move past the threshold, so moves keep arriving even
        // when the pointer leaves the strip.
        if (!drag.Dragging)
        {
            drag.Dragging = true;
            strip.CaptureMouse();
        }

        strip.ScrollToHorizontalOffset(drag.StartOffset + delta);
    }

    private static void OnUp(object sender, MouseButtonEventArgs e)
    {
        if (sender is not ScrollViewer strip
            || strip.GetValue(DragStateProperty) is not DragState drag)
        {
            return;
        }

        strip.ClearValue(DragStateProperty);
        // The release is handled only after a real drag, so ending a pan never counts as a click
        // on the card beneath the pointer.
        if (drag.Dragging)
        {
            strip.ReleaseMouseCapture();
            e.Handled = true;
        }
    }

    /// <summary>
    /// DragState is a class stored by reference, so OnMove setting Dragging changes the stored
    /// record without another SetValue call.
    /// </summary>
    private sealed class DragState
    {
        public DragState(double startX, double startOffset)
        {
            StartX = startX;
            StartOffset = startOffset;
        }

        public double StartX { get; }
        public double StartOffset { get; }
        public bool Dragging { get; set; }
    }
}
