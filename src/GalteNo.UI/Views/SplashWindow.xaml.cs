using System.Windows;
using System.Windows.Media;
using System.Windows.Threading;
using GalteNo.AppServices;
using GalteNo.UI.Services;

namespace GalteNo.UI.Views;

/// <summary>
/// The loading window shown while the application starts.
/// </summary>
public partial class SplashWindow : Window
{
    // Status captions shown while starting.
    public const string PreparingText = "در حال آماده\u200Cسازی…";
    public const string LoadingText = "در حال بارگذاری…";

    private readonly DateTime _startedAt = DateTime.UtcNow;
    /// <summary>
    /// Creep reaches its 0.97 cap at about 4.37 s (0.97 × 4.5).
    /// </summary>
    private TimeSpan _creepOver = TimeSpan.FromSeconds(4.5);
    private double _stage = 0.04;
    /// <summary>
    /// This matches the bar's starting ScaleX of 0.03.
    /// </summary>
    private double _shown = 0.03;
    private DateTime _lastFrameAt = DateTime.UtcNow;

    public SplashWindow()
    {
        InitializeComponent();

        // Swapped before the window is shown, so the dark scene never flashes.
        if (BrandIcons.Theme == EffectiveTheme.Light)
            UseLightScene();

        // The scene paints INSIDE the card: the card is the shape,
        // its edge the only border, the clip below only keeps the
        // corners — nothing is drawn on top of the card's border.
        Card.SizeChanged += (_, e) =>
            Scene.Clip = new System.Windows.Media.RectangleGeometry(
                new Rect(0, 0, e.NewSize.Width - 2, e.NewSize.Height - 2),
                21,
                21);

        Loaded += (_, _) =>
        {
            // Reset so the first frame's dt is not the time since construction.
            _lastFrameAt = DateTime.UtcNow;
            CompositionTarget.Rendering += OnFrame;
        };
        // Rendering is a static event; leaving the handler attached would keep the closed window
        // alive.
        Closed += (_, _) => CompositionTarget.Rendering -= OnFrame;
    }

    /// <summary>The light scene, for a light system theme: each of these
    /// brushes replaces the matching default in the window's resources.</summary>
    private void UseLightScene()
    {
        Resources["SplashBackdrop"] = new LinearGradientBrush(
        [
            new GradientStop(Color.FromRgb(0xF6, 0xF9, 0xFF), 0),
            new GradientStop(Color.FromRgb(0xE8, 0xEF, 0xFA), 0.6),
            new GradientStop(Color.FromRgb(0xDD, 0xE8, 0xF8), 1),
        ], new Point(0.5, 0), new Point(0.5, 1));

        Resources["SplashGlow"] = new RadialGradientBrush(
        [
            new GradientStop(Color.FromArgb(0x33, 0x3B, 0x82, 0xF6), 0),
            new GradientStop(Color.FromArgb(0x00, 0x3B, 0x82, 0xF6), 1),
        ])
        {
            Center = new Point(0.5, 0.42),
            RadiusX = 0.55,
            RadiusY = 0.7,
        };

        Resources["SplashPanel"] = new SolidColorBrush(Color.FromArgb(0xB0, 0xFF, 0xFF, 0xFF));
        Resources["SplashLine"] = new SolidColorBrush(Color.FromArgb(0x70, 0x25, 0x63, 0xEB));
        Resources["SplashLineBright"] = new SolidColorBrush(Color.FromArgb(0xE0, 0x25, 0x63, 0xEB));
        Resources["SplashTrack"] = new SolidColorBrush(Color.FromArgb(0x30, 0x1E, 0x3A, 0x8A));
        Resources["SplashText"] = new SolidColorBrush(Color.FromRgb(0x47, 0x55, 0x69));
        Resources["SplashEdge"] = new SolidColorBrush(Color.FromArgb(0x55, 0x93, 0xA5, 0xC4));
    }

    public void SetStatus(string text) => Caption.Text = text;

    /// <summary>0..1 — the bar will get there, never instantly.</summary>
    public void SetProgress(double fraction)
    {
        // Progress never moves back. Fractions are clamped to 0..1, and a value below an earlier
        // stage is ignored.
        _stage = Math.Max(_stage, Math.Clamp(fraction, 0, 1));
    }

    // The bar creeps on its own, up to a little past the last real stage,
    // and eases towards that ceiling every frame.
    private void OnFrame(object? sender, EventArgs e)
    {
        var now = DateTime.UtcNow;
        // This is capped at 0.1 s so a stalled frame does not make the bar jump.
        var dt = Math.Min(0.1, (now - _lastFrameAt).TotalSeconds);
        _lastFrameAt = now;

        // At 2.25 s creep is 0.5. With _stage 0.4 and creep 0.9, the ceiling is min(0.9, 0.7) =
        // 0.7.
        var creep = Math.Min(0.97, (now - _startedAt) / _creepOver);

        // The ceiling is the creep, held within 0.3 of the last real stage;
        // a finished stage lets the bar reach the end.
        var ceiling = _stage < 1
            ? Math.Max(_stage, Math.Min(creep, _stage + 0.3))
            : 1;

        if (ceiling <= _shown)
            return;

        // Exponential ease-out, with a floor so the tail still arrives.
        var step = Math.Max(
            (ceiling - _shown) * (1 - Math.Exp(-dt * 5)),
            Math.Min(ceiling - _shown, dt * 0.04));
        // At 60 fps a gap of 0.2 advances about 0.016. Below about 0.008 of gap, the floor of 0.04
        // per second takes over.
        _shown = Math.Min(ceiling, _shown + step);

        // Never below 0.02, so a sliver of the bar always shows.
        FillScale.ScaleX = Math.Max(0.02, _shown);
        HaloScale.ScaleX = Math.Max(0.02, _shown);
    }
}
