/*
 * Draws a circular progress ring: a full track circle in TrackBrush, then a FillBrush arc from 12
 * o'clock clockwise covering the fraction shown. Fraction is only the target. The private Shown
 * property is what gets drawn, and it is animated toward Fraction over 800 ms with a cubic
 * ease-out. Because Shown affects rendering, every animation frame re-runs OnRender. Animation
 * starts once on Loaded, then again on each Fraction change made while loaded.
 */
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Animation;

namespace GalteNo.UI.Views.Controls;

/// <summary>
/// Progress arc: a full background track with a coloured arc growing clockwise
/// from 12 o'clock. Animates whenever Fraction changes.
/// </summary>
public sealed class DonutRing : FrameworkElement
{
    public static readonly DependencyProperty FractionProperty =
        DependencyProperty.Register(nameof(Fraction), typeof(double), typeof(DonutRing),
            new PropertyMetadata(0d, OnFractionChanged));

    public static readonly DependencyProperty FillBrushProperty =
        DependencyProperty.Register(nameof(FillBrush), typeof(Brush), typeof(DonutRing),
            new FrameworkPropertyMetadata(Brushes.DodgerBlue, FrameworkPropertyMetadataOptions.AffectsRender));

    public static readonly DependencyProperty TrackBrushProperty =
        DependencyProperty.Register(nameof(TrackBrush), typeof(Brush), typeof(DonutRing),
            new FrameworkPropertyMetadata(Brushes.Gray, FrameworkPropertyMetadataOptions.AffectsRender));

    public static readonly DependencyProperty ThicknessProperty =
        DependencyProperty.Register(nameof(Thickness), typeof(double), typeof(DonutRing),
            new FrameworkPropertyMetadata(14d, FrameworkPropertyMetadataOptions.AffectsRender));

    /// <summary>
    /// The value actually drawn; only the animation sets it, so during a transition it lags behind
    /// Fraction.
    /// </summary>
    private static readonly DependencyProperty ShownProperty =
        DependencyProperty.Register(nameof(Shown), typeof(double), typeof(DonutRing),
            new FrameworkPropertyMetadata(0d, FrameworkPropertyMetadataOptions.AffectsRender));

    public DonutRing()
    {
        // Animate to match the number the moment the ring first appears.
        Loaded += (_, _) => Animate();
    }

    public double Fraction
    {
        get => (double)GetValue(FractionProperty);
        set => SetValue(FractionProperty, value);
    }

    public Brush FillBrush
    {
        get => (Brush)GetValue(FillBrushProperty);
        set => SetValue(FillBrushProperty, value);
    }

    public Brush TrackBrush
    {
        get => (Brush)GetValue(TrackBrushProperty);
        set => SetValue(TrackBrushProperty, value);
    }

    public double Thickness
    {
        get => (double)GetValue(ThicknessProperty);
        set => SetValue(ThicknessProperty, value);
    }

    private double Shown => (double)GetValue(ShownProperty);

    private static void OnFractionChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        // Changes made before loading are skipped here; the Loaded handler then animates to
        // whatever Fraction holds at that moment.
        if (d is DonutRing ring && ring.IsLoaded)
        {
            ring.Animate();
        }
    }

    private void Animate()
    {
        // The target is clamped, so a Fraction of 1.4 animates to 1. BeginAnimation replaces any
        // running animation on Shown and continues from its current animated value.
        var animation = new DoubleAnimation(Math.Clamp(Fraction, 0d, 1d), TimeSpan.FromMilliseconds(800))
        {
            EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut }
        };
        BeginAnimation(ShownProperty, animation);
    }

    protected override void OnRender(DrawingContext drawingContext)
    {
        var stroke = Thickness;
        var side = Math.Min(ActualWidth, ActualHeight);
        // No room for a ring once the stroke fills the square, so nothing is drawn at all.
        if (side <= stroke)
        {
            return;
        }

        // Half the stroke is subtracted on each side so the stroke stays inside the square. For
        // example, side 100 and stroke 14 give radius 43, and the outer edge lands at 50.
        var radius = (side - stroke) / 2d;
        var center = new Point(ActualWidth / 2d, ActualHeight / 2d);

        // Track: the full ring, muted.
        var track = new Pen(TrackBrush, stroke);
        drawingContext.DrawEllipse(null, track, center, radius, radius);

        var fraction = Math.Clamp(Shown, 0d, 1d);
        // Below 0.1 percent only the track is drawn.
        if (fraction <= 0.001)
        {
            return;
        }

        var pen = new Pen(FillBrush, stroke)
        {
            StartLineCap = PenLineCap.Round,
            EndLineCap = PenLineCap.Round
        };

        // An arc whose start and end meet would draw nothing, so a nearly full ring is drawn as a
        // whole ellipse instead.
        if (fraction >= 0.999)
        {
            drawingContext.DrawEllipse(null, pen, center, radius, radius);
            return;
        }

        // The angle is measured clockwise from 12 o'clock. For fraction 0.25 the angle is π/2, so
        // the end point is (center.X + radius, center.Y), which is 3 o'clock.
        var angle = fraction * 2 * Math.PI;
        var start = new Point(center.X, center.Y - radius);
        var end = new Point(center.X + (radius * Math.Sin(angle)),
            center.Y - (radius * Math.Cos(angle)));

        var geometry = new StreamGeometry();
        using (var ctx = geometry.Open())
        {
            ctx.BeginFigure(start, isFilled: false, isClosed: false);
            // Past one half the large arc must be chosen; for example, 0.75 then sweeps 270
            // degrees instead of 90.
            ctx.ArcTo(end, new Size(radius, radius), 0, isLargeArc: fraction > 0.5,
                SweepDirection.Clockwise, isStroked: true, isSmoothJoin: false);
        }
        geometry.Freeze();

        drawingContext.DrawGeometry(null, pen, geometry);
    }
}
