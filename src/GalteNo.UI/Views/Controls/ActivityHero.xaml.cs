using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Animation;

namespace GalteNo.UI.Views.Controls
{
    /// <summary>
    /// Horizontal strip whose arrows page one card per click. The visible
    /// offset is driven through an animatable dependency property, since the
    /// ScrollViewer's own offset cannot be animated directly.
    /// </summary>
    public partial class ActivityHero : UserControl
    {
        /// <summary>
        /// Width of one card step in device-independent units; every arrow press targets a multiple
        /// of it.
        /// </summary>
        private const double Step = 122;

        /// <summary>
        /// Each change pushes the value into the ScrollViewer, so animating this property scrolls
        /// the strip.
        /// </summary>
        private static readonly DependencyProperty AnimatedOffsetProperty =
            DependencyProperty.Register(
                nameof(AnimatedOffset),
                typeof(double),
                typeof(ActivityHero),
                new PropertyMetadata(0.0, (d, e) => ((ActivityHero)d).Strip.ScrollToHorizontalOffset((double)e.NewValue)));

        public ActivityHero()
        {
            InitializeComponent();
        }

        private double AnimatedOffset
        {
            get => (double)GetValue(AnimatedOffsetProperty);
            set => SetValue(AnimatedOffsetProperty, value);
        }

        private void OnPrevClick(object sender, RoutedEventArgs e) => MoveBy(-Step);

        private void OnNextClick(object sender, RoutedEventArgs e) => MoveBy(Step);

        private void MoveBy(double delta)
        {
            // The real offset is read before the animation is cleared, so a press mid-glide starts
            // from where the strip actually is.
            var current = Strip.HorizontalOffset;
            // Stop any running glide and start from where the strip is now.
            BeginAnimation(AnimatedOffsetProperty, null);
            SetCurrentValue(AnimatedOffsetProperty, current);
            // Snap to whole steps so every press lands on a card boundary.
            var target = Math.Clamp(Math.Round((current + delta) / Step) * Step, 0, Strip.ScrollableWidth);
            BeginAnimation(AnimatedOffsetProperty, new DoubleAnimation(current, target, TimeSpan.FromMilliseconds(320))
            {
                EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut },
            });
        }

        private void OnStripScrollChanged(object sender, ScrollChangedEventArgs e)
        {
            // A 1-unit tolerance keeps rounding leftovers from showing the arrows or leaving a
            // button enabled at either end.
            var overflows = Strip.ScrollableWidth > 1;
            Arrows.Visibility = overflows ? Visibility.Visible : Visibility.Collapsed;
            PrevButton.IsEnabled = Strip.HorizontalOffset > 1;
            NextButton.IsEnabled = Strip.HorizontalOffset < Strip.ScrollableWidth - 1;
        }
    }
}
