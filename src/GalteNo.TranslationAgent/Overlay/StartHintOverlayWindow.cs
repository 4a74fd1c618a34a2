/*
 * Builds a right-to-left panel with a key chip and a description per shown action, then, once the
 * native handle exists, ORs in extended styles that make the window layered, a tool window,
 * click-through and non-activating. Position is set twice: first from a 520-unit width estimate,
 * so the window opens roughly centred, then from the measured ActualWidth in Loaded. Because the
 * window sizes to its content, the panel's MaxWidth bounds how wide it grows.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using System.Windows.Media;
using GalteNo.Domain.Translation;

namespace GalteNo.TranslationAgent.Overlay;

/// <summary>
/// The prompt over the game once capture may begin: which keys start translating (the whole
/// window, the saved areas when there are any, the area editor, the toggle), with the keys
/// another program holds flagged. Top-centre of the given screen, no-focus, click-through.
/// </summary>
internal sealed class StartHintOverlayWindow : Window
{
    /// <summary>
    /// Extended style bit that keeps the window from becoming active when shown or clicked.
    /// </summary>
    private const int WsExNoActivate = 0x08000000;

    /// <summary>
    /// The array order is the row order in the panel.
    /// </summary>
    private static readonly TranslationHotkeyAction[] Shown =
        [TranslationHotkeyAction.WholeWindow, TranslationHotkeyAction.SavedAreas, TranslationHotkeyAction.NewArea, TranslationHotkeyAction.Toggle];

    public StartHintOverlayWindow(
        TranslationHotkeys bindings,
        bool hasSavedRegion,
        IReadOnlyList<TranslationHotkeyAction> unavailable,
        Rect screen,
        string? title,
        string? footer)
    {
        WindowStyle = WindowStyle.None;
        AllowsTransparency = true;
        Background = Brushes.Transparent;
        ShowInTaskbar = false;
        ShowActivated = false;
        Topmost = true;
        ResizeMode = ResizeMode.NoResize;
        SizeToContent = SizeToContent.WidthAndHeight;
        FlowDirection = FlowDirection.RightToLeft;
        // A null title falls back to the built-in Persian heading.
        Content = Build(bindings, hasSavedRegion, unavailable, title ?? "فارسی‌ساز آماده است", footer);
        SourceInitialized += (_, _) =>
        {
            // The styles are added to the existing ones rather than replacing them, and are not
            // read back.
            var handle = new WindowInteropHelper(this).Handle;
            var exStyle = OverlayNativeMethods.GetWindowLong(handle, OverlayNativeMethods.GWL_EXSTYLE);
            OverlayNativeMethods.SetWindowLong(handle, OverlayNativeMethods.GWL_EXSTYLE,
                exStyle | OverlayNativeMethods.WS_EX_LAYERED | OverlayNativeMethods.WS_EX_TOOLWINDOW | OverlayNativeMethods.WS_EX_TRANSPARENT | WsExNoActivate);
        };
        // Centred once the measured size is known.
        Loaded += (_, _) =>
        {
            // Example: a screen at left 0, 1920 wide, and a panel measuring 600 gives Left = (1920
            // − 600) / 2 = 660. Top is always 48 below the screen's top edge.
            Left = screen.Left + (screen.Width - ActualWidth) / 2;
            Top = screen.Top + 48;
        };
        // Before layout no measured width exists, so the estimate gives (1920 − 520) / 2 = 700 on
        // the same screen.
        Left = screen.Left + (screen.Width - 520) / 2;
        Top = screen.Top + 48;
    }

    private static Border Build(TranslationHotkeys bindings, bool hasSavedRegion, IReadOnlyList<TranslationHotkeyAction> unavailable, string title, string? footer)
    {
        // WPF tries Vazirmatn first and falls back to Segoe UI when it is not installed.
        var fa = new FontFamily("Vazirmatn, Segoe UI");
        var panel = new StackPanel { Margin = new Thickness(20, 14, 20, 14), MaxWidth = 560 };
        panel.Children.Add(new TextBlock
        {
            Text = title,
            FontFamily = fa, FontSize = 18, FontWeight = FontWeights.Bold,
            Foreground = Brushes.White, Margin = new Thickness(0, 0, 0, 10),
        });
        foreach (var action in Shown)
        {
            // The saved-areas key means nothing until an area has been saved.
            if (action == TranslationHotkeyAction.SavedAreas && !hasSavedRegion)
            {
                continue;
            }

            var taken = unavailable.Contains(action);
            var row = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 3, 0, 3) };
            row.Children.Add(new Border
            {
                Background = new SolidColorBrush(taken ? Color.FromRgb(90, 42, 42) : Color.FromRgb(43, 58, 85)),
                CornerRadius = new CornerRadius(5),
                Padding = new Thickness(8, 2, 8, 2),
                Child = new TextBlock
                {
                    Text = bindings[action].Text + (taken ? "  \u26a0" : string.Empty),
                    FontFamily = new FontFamily("Consolas"), FontSize = 14, FontWeight = FontWeights.SemiBold,
                    Foreground = Brushes.White,
                    FlowDirection = FlowDirection.LeftToRight,
                },
            });
            // Under right-to-left flow the row runs right to left and this Left margin is mirrored
            // to the visual right, which puts the gap between chip and description.
            row.Children.Add(new TextBlock
            {
                Text = TranslationHotkeys.Describe(action),
                FontFamily = fa, FontSize = 15, Margin = new Thickness(12, 0, 0, 0),
                Foreground = new SolidColorBrush(Color.FromRgb(230, 233, 242)),
                VerticalAlignment = VerticalAlignment.Center,
            });
            panel.Children.Add(row);
        }

        // The footer line is added only when there is non-blank text.
        if (!string.IsNullOrWhiteSpace(footer))
        {
            panel.Children.Add(new TextBlock
            {
                Text = footer,
                FontFamily = fa, FontSize = 13, TextWrapping = TextWrapping.Wrap,
                Foreground = new SolidColorBrush(Color.FromRgb(154, 164, 188)),
                Margin = new Thickness(0, 10, 0, 0),
            });
        }

        // Alpha 238 keeps the backdrop nearly opaque, so the text stays readable over the game.
        return new Border
        {
            Background = new SolidColorBrush(Color.FromArgb(238, 14, 20, 36)),
            BorderBrush = new SolidColorBrush(Color.FromRgb(43, 58, 85)),
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(12),
            Child = panel,
        };
    }
}
