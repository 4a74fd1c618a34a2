using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace GalteNo.UI.Behaviors;

/// <summary>Gives the Border plates a real rounded outline.</summary>
/// <remarks>
/// A Border that clips to its bounds clips to a plain rectangle, so its content covered the rounded corners. A rounded Clip on the Border
/// itself is the cover.
/// </remarks>
public static class RoundedClips
{
    /// <summary>
    /// Class handlers apply to every Border in the process and cannot be removed, so this flag
    /// keeps a second call from registering each handler twice.
    /// </summary>
    private static bool _installed;

    /// <summary>Turns the class handlers on once; has to run before any of the tiles is built.</summary>
    public static void Install()
    {
        if (_installed)
        {
            return;
        }
        _installed = true;
        // Loaded gives the first clip, and SizeChanged keeps it in step with later sizes. A clip
        // built for the old size would cut off or expose the edges.
        EventManager.RegisterClassHandler(typeof(Border), FrameworkElement.LoadedEvent, new RoutedEventHandler(OnLoaded));
        EventManager.RegisterClassHandler(typeof(Border), FrameworkElement.SizeChangedEvent, new SizeChangedEventHandler(OnSizeChanged));
    }

    /// <summary>Applies the clip once the Border is loaded.</summary>
    private static void OnLoaded(object sender, RoutedEventArgs e) => Apply((Border)sender);

    /// <summary>Applies the clip again whenever the Border is resized.</summary>
    private static void OnSizeChanged(object sender, SizeChangedEventArgs e) => Apply((Border)sender);

    private static void Apply(Border border)
    {
        var radius = border.CornerRadius;
        // Only Borders that ask for clipping and have a nonzero size and at least one rounded
        // corner are touched. All others keep whatever Clip they already have.
        if (!border.ClipToBounds || border.ActualWidth <= 0 || border.ActualHeight <= 0 || (radius.TopLeft <= 0 && radius.TopRight <= 0 && radius.BottomLeft <= 0 && radius.BottomRight <= 0))
        {
            return;
        }

        border.Clip = Rounded(border.ActualWidth, border.ActualHeight, radius);
    }

    private static Geometry Rounded(double width, double height, CornerRadius r)
    {
        // Each radius is capped at half the shorter side so opposite arcs never overlap. For
        // example, 100×40 with radius 30 gives 20.
        double Fit(double value) => Math.Min(value, Math.Min(width, height) / 2);
        var tl = Fit(r.TopLeft);
        var tr = Fit(r.TopRight);
        var br = Fit(r.BottomRight);
        var bl = Fit(r.BottomLeft);

        var geometry = new StreamGeometry();
        using (var context = geometry.Open())
        {
            // The figure starts just past the top-left arc and runs clockwise. The last ArcTo ends
            // back at this point and closes it.
            context.BeginFigure(new Point(tl, 0), isFilled: true, isClosed: true);
            context.LineTo(new Point(width - tr, 0), false, false);
            context.ArcTo(new Point(width, tr), new Size(tr, tr), 0, false, SweepDirection.Clockwise, false, false);
            context.LineTo(new Point(width, height - br), false, false);
            context.ArcTo(new Point(width - br, height), new Size(br, br), 0, false, SweepDirection.Clockwise, false, false);
            context.LineTo(new Point(bl, height), false, false);
            context.ArcTo(new Point(0, height - bl), new Size(bl, bl), 0, false, SweepDirection.Clockwise, false, false);
            context.LineTo(new Point(0, tl), false, false);
            context.ArcTo(new Point(tl, 0), new Size(tl, tl), 0, false, SweepDirection.Clockwise, false, false);
        }
        // Freezing makes the geometry immutable and cheaper to render.
        geometry.Freeze();
        return geometry;
    }
}
