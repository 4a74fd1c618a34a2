/*
 * Shows a startup splash whose progress bar keeps moving forward. Stages reported through
 * SetProgress set a floor, and a 60 ms timer moves the bar toward a time-based value that stays
 * within 0.3 of the floor. Move animates only forward, so the bar never shrinks. Under a light
 * theme, the window's brush resources are replaced before anything is drawn.
 */
using System;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using GalteNo.AppServices;
using GalteNo.Common;
using GalteNo.UI.Services;

namespace GalteNo.UI.Views
{
    /// <summary>
    /// Startup cover: a window of its own with a progress bar and a status caption.
    /// </summary>
    public partial class SplashWindow : Window
    {
        public const string PreparingText = "در حال آماده\u200cسازی\u2026";
        public const string LoadingText = "در حال بارگذاری\u2026";

        /// <summary>
        /// Started on Loaded and stopped on Closed.
        /// </summary>
        private readonly DispatcherTimer _creep = new() { Interval = TimeSpan.FromMilliseconds(60) };
        private readonly DateTime _startedAt = DateTime.UtcNow;
        /// <summary>
        /// Time over which the time-based creep would reach full width; it is capped at 0.97.
        /// </summary>
        private TimeSpan _creepOver = TimeSpan.FromSeconds(4.5);
        /// <summary>
        /// Lowest reported stage, initially shown as 0.04.
        /// </summary>
        private double _stage = 0.04;
        /// <summary>
        /// Highest fraction animated so far; it never decreases.
        /// </summary>
        private double _shown;

        public SplashWindow()
        {
            InitializeComponent();
            if (BrandIcons.Theme == EffectiveTheme.Light)
                UseLightScene();
            Card.SizeChanged += (_, e) => Scene.Clip = new System.Windows.Media.RectangleGeometry(
                new Rect(0, 0, e.NewSize.Width - 2, e.NewSize.Height - 2), 21, 21);
            _creep.Tick += (_, _) => Creep();
            Loaded += (_, _) => _creep.Start();
            Closed += (_, _) => _creep.Stop();
            Move(_stage);
        }

        public void SetStatus(string text) => Caption.Text = text;

        public void SetProgress(double fraction)
        {
            // Out-of-range input is clamped and stages only grow, e.g. SetProgress(0.2) after 0.5
            // keeps 0.5.
            _stage = Math.Max(_stage, Math.Clamp(fraction, 0, 1));
            Creep();
        }

        /// <summary>Render one frame before synchronous startup work takes the thread.</summary>
        public void FlushRender()
            => Dispatcher.Invoke(static () => { }, DispatcherPriority.Render);

        /// <summary>
        /// Progress that never stops: between reported stages it creeps
        /// forward on a timer so waiting stays visible.
        /// </summary>
        private void Creep()
        {
            var creep = Math.Min(0.97, (DateTime.UtcNow - _startedAt) / _creepOver);
            // For example, with a stage of 0.3 after 3 s, creep is 3/4.5 ≈ 0.67, which is capped
            // to 0.3 + 0.3 = 0.6; a stage of 1 goes straight to 1.
            var target = _stage >= 1 ? 1 : Math.Max(_stage, Math.Min(creep, _stage + 0.3));
            Move(target);
        }

        private void Move(double target)
        {
            // Lower targets are ignored, so the bar never moves backward.
            if (target <= _shown) return;
            _shown = target;
            FillScale.BeginAnimation(ScaleTransform.ScaleXProperty, new DoubleAnimation(
                Math.Max(0.02, target), TimeSpan.FromMilliseconds(320)) { EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut } });
        }

        /// <summary>Light scene for the light scheme, same layout as the dark one.</summary>
        private void UseLightScene()
        {
            // Overrides resources only in this window, and only for the light theme.
            Resources["SplashBackdrop"] = new LinearGradientBrush(
                new GradientStopCollection
                {
                    new(Color.FromRgb(246, 249, 255), 0.0),
                    new(Color.FromRgb(232, 239, 250), 0.6),
                    new(Color.FromRgb(221, 232, 248), 1.0),
                }, new(0.5, 0), new(0.5, 1));
            Resources["SplashGlow"] = new RadialGradientBrush(new GradientStopCollection
            {
                new(Color.FromArgb(51, 59, 130, 246), 0),
                new(Color.FromArgb(0, 59, 130, 246), 1),
            })
            { Center = new(0.5, 0.42), RadiusX = 0.55, RadiusY = 0.7 };
            Resources["SplashPanel"] = new SolidColorBrush(Color.FromArgb(176, 255, 255, 255));
            Resources["SplashLine"] = new SolidColorBrush(Color.FromArgb(112, 37, 99, 235));
            Resources["SplashLineBright"] = new SolidColorBrush(Color.FromArgb(224, 37, 99, 235));
            Resources["SplashTrack"] = new SolidColorBrush(Color.FromArgb(48, 30, 58, 138));
            Resources["SplashText"] = new SolidColorBrush(Color.FromRgb(71, 85, 105));
            Resources["SplashEdge"] = new SolidColorBrush(Color.FromArgb(85, 147, 165, 196));
        }
    }
}
