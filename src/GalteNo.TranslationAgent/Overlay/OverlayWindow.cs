using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using System.Windows.Media;
using GalteNo.Domain.Translation;

namespace GalteNo.TranslationAgent.Overlay;

/// <summary>
/// The surface every translation is drawn on: a transparent, borderless, topmost window outside
/// the taskbar that never takes focus and, by default, lets every click through to the game.
/// It shows one anchored Persian text box, or one box per block where each was read, and a
/// status line at its top.
/// </summary>
internal sealed class OverlayWindow : Window
{
    private const int WsExNoActivate = 0x08000000;

    private readonly bool _clickThrough;
    private readonly Canvas _blocks = new();
    private readonly Border _textBox;
    private readonly TextBlock _text;
    private readonly Border _statusBox;
    private readonly TextBlock _status;
    private Color _textColor = Colors.White;
    private Color _backgroundColor = Colors.Transparent;
    private double _fontSizePx = 30;
    private FontFamily _fontFamily = new("Vazirmatn, Segoe UI");
    private FontWeight _fontWeight = FontWeights.Normal;

    public OverlayWindow(bool showDiagnostics = false, bool clickThrough = true)
    {
        _clickThrough = clickThrough;
        WindowStyle = WindowStyle.None;
        AllowsTransparency = true;
        Background = Brushes.Transparent;
        ShowInTaskbar = false;
        ShowActivated = false;
        Topmost = true;
        ResizeMode = ResizeMode.NoResize;

        _text = new TextBlock { TextWrapping = TextWrapping.Wrap, TextAlignment = TextAlignment.Center, FlowDirection = FlowDirection.RightToLeft };
        _textBox = new Border
        {
            Child = _text,
            Padding = new Thickness(12, 6, 12, 6),
            CornerRadius = new CornerRadius(6),
            VerticalAlignment = VerticalAlignment.Bottom,
            Visibility = Visibility.Collapsed,
        };
        _status = new TextBlock { FontSize = 16, Foreground = Brushes.White, FlowDirection = FlowDirection.RightToLeft, TextWrapping = TextWrapping.Wrap };
        _statusBox = new Border
        {
            Child = _status,
            Background = new SolidColorBrush(Color.FromArgb(200, 14, 20, 36)),
            CornerRadius = new CornerRadius(6),
            Padding = new Thickness(10, 4, 10, 4),
            Margin = new Thickness(0, 12, 0, 0),
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Top,
            Visibility = Visibility.Collapsed,
        };

        var root = new Grid();
        root.Children.Add(_blocks);
        root.Children.Add(_textBox);
        root.Children.Add(_statusBox);
        Content = showDiagnostics
            ? new Border { BorderBrush = new SolidColorBrush(Color.FromArgb(160, 255, 200, 0)), BorderThickness = new Thickness(1), Child = root }
            : root;
        ApplyLook();

        // The native handle exists only from SourceInitialized on.
        SourceInitialized += (_, _) =>
        {
            var handle = new WindowInteropHelper(this).Handle;
            var wanted = OverlayNativeMethods.WS_EX_LAYERED | OverlayNativeMethods.WS_EX_TOOLWINDOW | WsExNoActivate
                | (_clickThrough ? OverlayNativeMethods.WS_EX_TRANSPARENT : 0);
            var exStyle = OverlayNativeMethods.GetWindowLong(handle, OverlayNativeMethods.GWL_EXSTYLE);
            OverlayNativeMethods.SetWindowLong(handle, OverlayNativeMethods.GWL_EXSTYLE, exStyle | wanted);
            // Read back, so a write the system refused is reported rather than assumed.
            StylesApplied = (OverlayNativeMethods.GetWindowLong(handle, OverlayNativeMethods.GWL_EXSTYLE) & wanted) == wanted;
        };
    }

    /// <summary>Whether clicks go through to the window below.</summary>
    public bool IsClickThrough => _clickThrough;

    /// <summary>Whether the overlay's extended styles were verified written.</summary>
    public bool StylesApplied { get; private set; }

    public Visibility StatusVisibility => _statusBox.Visibility;

    /// <summary>Places the window, in screen device-independent units.</summary>
    public void SetArea(double left, double top, double width, double height)
    {
        Left = left;
        Top = top;
        Width = Math.Max(1, width);
        Height = Math.Max(1, height);
    }

    public void SetAppearance(Color text, Color background, double fontSizePx)
    {
        _textColor = text;
        _backgroundColor = background;
        _fontSizePx = fontSizePx > 0 ? fontSizePx : _fontSizePx;
        ApplyLook();
        foreach (var block in _blocks.Children.OfType<Border>())
        {
            if (block.Tag is OverlayBlock placed)
            {
                StyleBlock(block, placed);
            }
        }
    }

    /// <summary>A null family keeps the current one.</summary>
    public void ApplyFont(FontFamily? family, bool bold)
    {
        _fontFamily = family ?? _fontFamily;
        _fontWeight = bold ? FontWeights.Bold : FontWeights.Normal;
        ApplyLook();
    }

    /// <summary>The one anchored text; null or blank clears it, and any blocks too.</summary>
    public void SetText(string? text)
    {
        _blocks.Children.Clear();
        _text.Text = text ?? string.Empty;
        _textBox.Visibility = string.IsNullOrWhiteSpace(text) ? Visibility.Collapsed : Visibility.Visible;
    }

    /// <summary>One box per block at its area, aligned by the edge the player sees.</summary>
    public void SetBlocks(IReadOnlyList<OverlayBlock> blocks, TranslationTextAlignment alignment)
    {
        _textBox.Visibility = Visibility.Collapsed;
        _blocks.Children.Clear();
        // Under right-to-left flow WPF's Left and Right are mirrored, so the alignment the player
        // sees on the right is WPF's Left.
        var textAlignment = alignment switch
        {
            TranslationTextAlignment.Right => TextAlignment.Left,
            TranslationTextAlignment.Left => TextAlignment.Right,
            _ => TextAlignment.Center,
        };
        foreach (var placed in blocks)
        {
            var box = new Border
            {
                Tag = placed,
                Width = placed.Area.Width,
                MinHeight = placed.Area.Height,
                CornerRadius = new CornerRadius(4),
                Child = new TextBlock
                {
                    Text = placed.Text,
                    TextWrapping = TextWrapping.Wrap,
                    TextAlignment = textAlignment,
                    FlowDirection = FlowDirection.RightToLeft,
                    VerticalAlignment = VerticalAlignment.Center,
                },
            };
            StyleBlock(box, placed);
            Canvas.SetLeft(box, placed.Area.X);
            Canvas.SetTop(box, placed.Area.Y);
            _blocks.Children.Add(box);
        }
    }

    /// <summary>The status line; null or blank hides it.</summary>
    public void SetStatus(string? text)
    {
        _status.Text = text ?? string.Empty;
        _statusBox.Visibility = string.IsNullOrWhiteSpace(text) ? Visibility.Collapsed : Visibility.Visible;
    }

    private void ApplyLook()
    {
        _text.FontFamily = _status.FontFamily = _fontFamily;
        _text.FontWeight = _fontWeight;
        _text.FontSize = _fontSizePx;
        _text.Foreground = new SolidColorBrush(_textColor);
        _textBox.Background = new SolidColorBrush(_backgroundColor);
    }

    private void StyleBlock(Border box, OverlayBlock placed)
    {
        box.Background = new SolidColorBrush(placed.Background ?? _backgroundColor);
        var text = (TextBlock)box.Child;
        text.FontFamily = _fontFamily;
        text.FontWeight = _fontWeight;
        text.FontSize = placed.FontSizePx ?? _fontSizePx;
        text.Foreground = new SolidColorBrush(placed.Color ?? _textColor);
    }
}
