using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;
using GalteNo.Domain.Translation;

namespace GalteNo.TranslationAgent.Capture;

/// <summary>
/// Shows a still frame of the captured window and lets the player drag the part OCR should
/// read. Enter confirms, R fetches a fresh frame, Esc keeps the whole window. Modal.
/// </summary>
internal sealed class RegionSelectorWindow : Window
{
    private readonly Func<Task<CapturedFrame?>> _refresh;
    private readonly Image _image = new() { Stretch = Stretch.None };
    private readonly Canvas _canvas = new();
    private readonly Rectangle _marquee = new() { Stroke = Brushes.Gold, StrokeThickness = 3, Fill = new SolidColorBrush(Color.FromArgb(50, 255, 215, 0)), Visibility = Visibility.Collapsed };
    private readonly Grid _surface = new();
    private CapturedFrame _frame;
    private Point? _dragStart;
    private Rect _dragged;

    public RegionSelectorWindow(CapturedFrame first, Func<Task<CapturedFrame?>> refresh)
    {
        _refresh = refresh;
        _frame = first;
        Title = "ناحیه‌ی خواندن را بکشید — Enter تأیید، R فریم تازه، Esc کل پنجره";
        WindowState = WindowState.Maximized;
        Topmost = true;
        Background = Brushes.Black;
        _canvas.Children.Add(_marquee);
        _surface.Children.Add(_image);
        _surface.Children.Add(_canvas);
        Content = new Viewbox { Child = _surface, Stretch = Stretch.Uniform };
        ShowFrame(first);

        _canvas.Background = Brushes.Transparent;
        _canvas.MouseLeftButtonDown += (_, e) =>
        {
            _dragStart = e.GetPosition(_canvas);
            _canvas.CaptureMouse();
        };
        _canvas.MouseMove += (_, e) =>
        {
            if (_dragStart is { } start)
            {
                _dragged = new Rect(start, e.GetPosition(_canvas));
                _dragged.Intersect(new Rect(0, 0, _frame.Width, _frame.Height));
                Canvas.SetLeft(_marquee, _dragged.X);
                Canvas.SetTop(_marquee, _dragged.Y);
                _marquee.Width = _dragged.Width;
                _marquee.Height = _dragged.Height;
                _marquee.Visibility = Visibility.Visible;
            }
        };
        _canvas.MouseLeftButtonUp += (_, _) =>
        {
            _dragStart = null;
            _canvas.ReleaseMouseCapture();
        };
        KeyDown += async (_, e) =>
        {
            switch (e.Key)
            {
                case Key.Enter:
                    SelectedRegion = ToRegion(_dragged, _frame);
                    Close();
                    break;
                case Key.Escape:
                    SelectedRegion = NormalizedCaptureRegion.Full;
                    Close();
                    break;
                case Key.R:
                    // A failed refresh keeps the frame already shown.
                    if (await _refresh() is { } fresh)
                    {
                        ShowFrame(fresh);
                    }

                    break;
            }
        };
    }

    /// <summary>What was chosen; the whole window unless a rectangle was confirmed.</summary>
    public NormalizedCaptureRegion SelectedRegion { get; private set; } = NormalizedCaptureRegion.Full;

    /// <summary>The drag, the region it became and the pixel crop that region gives on the frame.</summary>
    public string CoordinateDiagnostics
    {
        get
        {
            var (x, y, w, h) = SelectedRegion.ToPixels(_frame.Width, _frame.Height);
            return string.Create(CultureInfo.InvariantCulture,
                $"  drag       : ({_dragged.X:F0},{_dragged.Y:F0}) {_dragged.Width:F0}x{_dragged.Height:F0} px of {_frame.Width}x{_frame.Height}\n" +
                $"  normalized : ({SelectedRegion.Left:F4},{SelectedRegion.Top:F4}) {SelectedRegion.Width:F4}x{SelectedRegion.Height:F4}\n" +
                $"  crop       : ({x},{y}) {w}x{h} px");
        }
    }

    /// <summary>A rectangle of frame pixels as fractions of the frame; the whole window when it is too small.</summary>
    internal static NormalizedCaptureRegion ToRegion(Rect pixels, CapturedFrame frame) =>
        pixels.IsEmpty || pixels.Width < 4 || pixels.Height < 4
            ? NormalizedCaptureRegion.Full
            : NormalizedCaptureRegion.FromCorners(pixels.Left / frame.Width, pixels.Top / frame.Height, pixels.Right / frame.Width, pixels.Bottom / frame.Height);

    /// <summary>The frame's BGRA pixels as an image WPF can show.</summary>
    internal static BitmapSource ToBitmap(CapturedFrame frame) =>
        BitmapSource.Create(frame.Width, frame.Height, 96, 96, PixelFormats.Bgr32, null, frame.Pixels, frame.Width * 4);

    private void ShowFrame(CapturedFrame frame)
    {
        _frame = frame;
        _image.Source = ToBitmap(frame);
        _surface.Width = _canvas.Width = frame.Width;
        _surface.Height = _canvas.Height = frame.Height;
    }
}
