/*
 * Builds a borderless, topmost WPF window that lists every hotkey action's key combination beside
 * its Persian description, placed near the bottom-right of the given rectangle. The constructor
 * sets the window flags, builds the content through Build, and hooks two events. SourceInitialized
 * adds native extended styles once a window handle exists, and Loaded moves the window using its
 * measured size. Actions in the unavailable list get a reddish badge with a warning sign, and a
 * note about them is added below the grid.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using System.Windows.Media;
using GalteNo.Domain.Translation;

namespace GalteNo.TranslationAgent.Overlay;

/// <summary>
/// The hotkey cheat sheet: which key does what.
/// Bottom-right over the given screen, no-focus, click-through, Vazirmatn for
/// the Persian side and Consolas for the key combos (combos stay left-to-right).
/// </summary>
internal sealed class HelpOverlayWindow : Window
{
    /// <summary>
    /// This is the Win32 WS_EX_NOACTIVATE extended-style bit. It is OR-ed in with the other overlay
    /// bits so that showing or clicking the overlay does not take activation from the foreground
    /// window.
    /// </summary>
    private const int WsExNoActivate = 0x08000000;

    /// <summary>Distance from the work area's right/bottom edges.</summary>
    private const double EdgeGap = 24;

    public HelpOverlayWindow(TranslationHotkeys bindings, IReadOnlyList<TranslationHotkeyAction> unavailable, Rect screen)
    {
        WindowStyle = WindowStyle.None;
        // WPF allows transparency only with WindowStyle.None, and both must be set before the
        // window is shown, so this order in the constructor matters.
        AllowsTransparency = true;
        Background = Brushes.Transparent;
        ShowInTaskbar = false;
        ShowActivated = false;
        Topmost = true;
        ResizeMode = ResizeMode.NoResize;
        // Sizing to content is what makes ActualWidth and ActualHeight meaningful in the Loaded
        // handler.
        SizeToContent = SizeToContent.WidthAndHeight;
        // Right-to-left flow mirrors the whole layout, so grid column 0 (the key combo) appears on
        // the right.
        FlowDirection = FlowDirection.RightToLeft;
        Content = Build(bindings, unavailable);
        // The native handle does not exist until SourceInitialized fires, and that happens before
        // the window is first displayed, so the styles apply from the start.
        SourceInitialized += (_, _) =>
        {
            var handle = new WindowInteropHelper(this).Handle;
            // The existing extended style bits are kept and the overlay bits OR-ed on.
            var exStyle = OverlayNativeMethods.GetWindowLong(handle, OverlayNativeMethods.GWL_EXSTYLE);
            OverlayNativeMethods.SetWindowLong(
                handle, OverlayNativeMethods.GWL_EXSTYLE,
                exStyle | OverlayNativeMethods.WS_EX_LAYERED | OverlayNativeMethods.WS_EX_TOOLWINDOW | OverlayNativeMethods.WS_EX_TRANSPARENT | WsExNoActivate);
        };
        // After layout, the real size replaces the estimate. For example, with screen.Right 1920
        // and ActualWidth 400, Left becomes 1920 - 400 - 24 = 1496.
        Loaded += (_, _) =>
        {
            Left = screen.Right - ActualWidth - EdgeGap;
            Top = screen.Bottom - ActualHeight - EdgeGap;
        };
        // These estimated 420×460 dimensions give an initial position near the corner until Loaded
        // corrects it.
        Left = screen.Right - 420 - EdgeGap;
        Top = screen.Bottom - 460 - EdgeGap;
    }

    private static Border Build(TranslationHotkeys bindings, IReadOnlyList<TranslationHotkeyAction> unavailable)
    {
        // Vazirmatn where the system has it, else Segoe UI (the agent ships no font files).
        var fa = new FontFamily("Vazirmatn, Segoe UI");
        var panel = new StackPanel { Margin = new Thickness(18, 14, 18, 16) };
        panel.Children.Add(new TextBlock
        {
            Text = "راهنمای کلیدهای فارسی\u200cساز",
            FontFamily = fa, FontSize = 16, FontWeight = FontWeights.Bold,
            Foreground = Brushes.White, Margin = new Thickness(0, 0, 0, 10),
        });
        var grid = new Grid();
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        // This fixed 18-unit empty column is the gap between the combo badge and its description.
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(18) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        var row = 0;
        // The loop adds one row per action in TranslationHotkeys.Actions order, and bindings is
        // indexed by each of those actions.
        foreach (var action in TranslationHotkeys.Actions)
        {
            grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            var unavailableKey = unavailable.Contains(action);
            var comboBorder = new Border
            {
                Background = new SolidColorBrush(unavailableKey
                    ? Color.FromRgb(90, 42, 42)
                    : Color.FromRgb(43, 58, 85)),
                CornerRadius = new CornerRadius(5),
                Padding = new Thickness(8, 2, 8, 2),
                Margin = new Thickness(0, 3, 0, 3),
                HorizontalAlignment = System.Windows.HorizontalAlignment.Right,
            };
            comboBorder.Child = new TextBlock
            {
                FontFamily = new FontFamily("Consolas"), FontSize = 13,
                FontWeight = FontWeights.SemiBold,
                Foreground = unavailableKey ? new SolidColorBrush(Color.FromRgb(255, 154, 138)) : Brushes.White,
                Text = bindings[action].Text + (unavailableKey ? "  \u26a0" : string.Empty),
                FlowDirection = FlowDirection.LeftToRight,
            };
            var descr = new TextBlock
            {
                Text = TranslationHotkeys.Describe(action),
                FontFamily = fa, FontSize = 14,
                Foreground = new SolidColorBrush(Color.FromRgb(230, 233, 242)),
                VerticalAlignment = System.Windows.VerticalAlignment.Center,
            };
            Grid.SetRow(comboBorder, row);
            Grid.SetColumn(comboBorder, 0);
            Grid.SetRow(descr, row);
            Grid.SetColumn(descr, 2);
            grid.Children.Add(comboBorder);
            grid.Children.Add(descr);
            row++;
        }
        panel.Children.Add(grid);
        // The explanatory warning is added only when at least one action's key could not be used.
        if (unavailable.Count > 0)
        {
            panel.Children.Add(new TextBlock
            {
                Text = "⚠ این کلید توسط برنامه\u200cی دیگری گرفته شده؛ از تنظیمات لانچر کلید دیگری بگذارید.",
                FontFamily = fa, FontSize = 12,
                Foreground = new SolidColorBrush(Color.FromRgb(255, 154, 138)),
                Margin = new Thickness(0, 8, 0, 0),
                TextWrapping = TextWrapping.Wrap,
                MaxWidth = 380,
            });
        }
        panel.Children.Add(new TextBlock
        {
            Text = "با همان کلید راهنما دوباره بسته می\u200cشود.",
            FontFamily = fa, FontSize = 12,
            Foreground = new SolidColorBrush(Color.FromRgb(154, 164, 188)),
            Margin = new Thickness(0, 10, 0, 0),
        });
        // An alpha of 238 out of 255 leaves the dark panel slightly see-through.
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
