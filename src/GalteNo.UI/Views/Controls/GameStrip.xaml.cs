/*
 * Scrolls the Strip viewer by animating the private AnimatedOffset property, whose change callback
 * passes each animated value on to the viewer's horizontal offset. The two chevron click handlers
 * hand a direction to MoveBy, which restarts the animation from the viewer's current position.
 * Scroll changes and the mouse entering or leaving Host all re-run UpdateArrows, so the chevrons
 * follow both the scroll position and the hover state.
 */
using System.Collections;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Animation;

namespace GalteNo.UI.Views.Controls;

// Horizontal strip of game cards.
// Hovering the strip reveals eased chevron buttons at its edges that scroll it most of a
// viewport at a time.
public partial class GameStrip : UserControl
{
    public static readonly DependencyProperty ItemsSourceProperty =
        DependencyProperty.Register(nameof(ItemsSource), typeof(IEnumerable), typeof(GameStrip));

    // Carries the strip's scroll offset; writing it scrolls the Strip scroll viewer.
    private static readonly DependencyProperty AnimatedOffsetProperty =
        DependencyProperty.Register(nameof(AnimatedOffset), typeof(double), typeof(GameStrip),
            new PropertyMetadata(0d, (d, e) =>
            {
                var strip = (GameStrip)d;
                // ScrollViewer's HorizontalOffset has no public setter and cannot be animated
                // directly, so animation frames reach it only through this callback.
                strip.Strip.ScrollToHorizontalOffset((double)e.NewValue);
            }));

    public GameStrip()
    {
        InitializeComponent();
    }

    public IEnumerable? ItemsSource
    {
        get => (IEnumerable?)GetValue(ItemsSourceProperty);
        set => SetValue(ItemsSourceProperty, value);
    }

    private double AnimatedOffset
    {
        get => (double)GetValue(AnimatedOffsetProperty);
        set => SetValue(AnimatedOffsetProperty, value);
    }

    private void OnLaterClick(object sender, RoutedEventArgs e) => MoveBy(1);

    private void OnEarlierClick(object sender, RoutedEventArgs e) => MoveBy(-1);

    private void MoveBy(int direction)
    {
        var start = Strip.HorizontalOffset;
        // Removing the running animation and seeding the property with the real offset makes a
        // click during an earlier scroll, or after a wheel scroll, start from where the strip
        // actually is.
        BeginAnimation(AnimatedOffsetProperty, null);
        SetCurrentValue(AnimatedOffsetProperty, start);
        // A 500-wide viewport moves 400 per click; a 100-wide one would give 80, so the 120 floor
        // applies.
        var distance = Math.Max(120, Strip.ViewportWidth * 0.8);
        // Clamping keeps the target within the scrollable range: from 900, with 400 to go and 1000
        // scrollable, it stops at 1000.
        var end = Math.Clamp(start + (direction * distance), 0, Strip.ScrollableWidth);
        BeginAnimation(
            AnimatedOffsetProperty,
            new DoubleAnimation(start, end, TimeSpan.FromMilliseconds(360))
            {
                EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut },
            });
    }

    private void OnStripScrollChanged(object sender, ScrollChangedEventArgs e) => UpdateArrows();

    private void OnHostMouseEnter(object sender, System.Windows.Input.MouseEventArgs e) => UpdateArrows();

    private void OnHostMouseLeave(object sender, System.Windows.Input.MouseEventArgs e) => UpdateArrows();

    private void UpdateArrows()
    {
        var overflows = Strip.ScrollableWidth > 1;
        var hovered = Host.IsMouseOver;
        // The one-pixel margins keep an arrow from lingering when layout rounding leaves the
        // offset a fraction short of an edge.
        Show(LaterButton, hovered && overflows && Strip.HorizontalOffset < Strip.ScrollableWidth - 1);
        Show(EarlierButton, hovered && overflows && Strip.HorizontalOffset > 1);
    }

    // Opacity eases over the button's Visibility flip.
    private static void Show(UIElement button, bool visible)
    {
        if (visible)
        {
            button.Visibility = Visibility.Visible;
            button.BeginAnimation(UIElement.OpacityProperty,
                new DoubleAnimation(1, TimeSpan.FromMilliseconds(140)));
        }
        else
        {
            var hide = new DoubleAnimation(0, TimeSpan.FromMilliseconds(140));
            hide.Completed += (_, _) =>
            {
                // Collapse only if the opacity really reached zero, so a show that started
                // meanwhile is not undone.
                if (button.Opacity <= 0.01)
                {
                    button.Visibility = Visibility.Collapsed;
                }
            };
            button.BeginAnimation(UIElement.OpacityProperty, hide);
        }
    }
}
