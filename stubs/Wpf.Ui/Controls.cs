// Stand-in for the WPF-UI package's controls (Wpf.Ui.Controls): the launcher's window, button, icon,
// progress ring and text box, on plain WPF. Only the members the launcher uses.
using System.Globalization;
using System.Windows;
using System.Windows.Documents;
using System.Windows.Markup;
using System.Windows.Media;

[assembly: XmlnsDefinition("http://schemas.lepo.co/wpfui/2022/xaml", "Wpf.Ui.Controls")]
[assembly: XmlnsDefinition("http://schemas.lepo.co/wpfui/2022/xaml", "Wpf.Ui.Markup")]
[assembly: XmlnsPrefix("http://schemas.lepo.co/wpfui/2022/xaml", "ui")]

namespace Wpf.Ui.Controls;

public enum ControlAppearance { Primary, Secondary, Danger }

public enum WindowBackdropType { None, Mica }

public enum ElementPlacement { Left, Right }

/// <summary>The launcher's main window base: a plain WPF window.</summary>
public class FluentWindow : Window
{
}

/// <summary>A WPF button with an accent look (<see cref="Appearance"/>) and an optional icon.</summary>
public class Button : System.Windows.Controls.Button
{
    public static readonly DependencyProperty AppearanceProperty = DependencyProperty.Register(
        nameof(Appearance), typeof(ControlAppearance), typeof(Button),
        new PropertyMetadata(ControlAppearance.Secondary, (d, _) => ((Button)d).ApplyAppearance()));

    public static readonly DependencyProperty IconProperty = DependencyProperty.Register(
        nameof(Icon), typeof(IconElement), typeof(Button),
        new PropertyMetadata(null, (d, e) => ((Button)d).OnIconChanged((IconElement?)e.OldValue)));

    // The side of the content the icon is meant for; the stand-in shows an icon only on a button without content.
    public static readonly DependencyProperty IconPlacementProperty = DependencyProperty.Register(
        nameof(IconPlacement), typeof(ElementPlacement), typeof(Button), new PropertyMetadata(ElementPlacement.Left));

    public ControlAppearance Appearance
    {
        get => (ControlAppearance)GetValue(AppearanceProperty);
        set => SetValue(AppearanceProperty, value);
    }

    public IconElement? Icon
    {
        get => (IconElement?)GetValue(IconProperty);
        set => SetValue(IconProperty, value);
    }

    public ElementPlacement IconPlacement
    {
        get => (ElementPlacement)GetValue(IconPlacementProperty);
        set => SetValue(IconPlacementProperty, value);
    }

    // An icon shows as the content when the button has none of its own.
    private void OnIconChanged(IconElement? old)
    {
        if (Content is null || ReferenceEquals(Content, old))
            Content = Icon;
    }

    // Primary and Danger fill the button with the accent or a red; Secondary keeps the theme's look.
    private void ApplyAppearance()
    {
        switch (Appearance)
        {
            case ControlAppearance.Primary:
                SetResourceReference(BackgroundProperty, SystemColors.HighlightBrushKey);
                Foreground = Brushes.White;
                break;
            case ControlAppearance.Danger:
                Background = new SolidColorBrush(Color.FromRgb(0xC4, 0x2B, 0x1C));
                Foreground = Brushes.White;
                break;
            default:
                ClearValue(BackgroundProperty);
                ClearValue(ForegroundProperty);
                break;
        }
    }
}

/// <summary>Base of the icons: a colour and a size that follow the surrounding text.</summary>
public abstract class IconElement : FrameworkElement
{
    public static readonly DependencyProperty ForegroundProperty =
        TextElement.ForegroundProperty.AddOwner(typeof(IconElement),
            new FrameworkPropertyMetadata(SystemColors.ControlTextBrush,
                FrameworkPropertyMetadataOptions.Inherits | FrameworkPropertyMetadataOptions.AffectsRender));

    public static readonly DependencyProperty FontSizeProperty =
        TextElement.FontSizeProperty.AddOwner(typeof(IconElement),
            new FrameworkPropertyMetadata(16d,
                FrameworkPropertyMetadataOptions.Inherits | FrameworkPropertyMetadataOptions.AffectsMeasure));

    public Brush Foreground
    {
        get => (Brush)GetValue(ForegroundProperty);
        set => SetValue(ForegroundProperty, value);
    }

    public double FontSize
    {
        get => (double)GetValue(FontSizeProperty);
        set => SetValue(FontSizeProperty, value);
    }
}

/// <summary>Draws a <see cref="SymbolRegular"/> as a glyph of the system's icon font.</summary>
public class SymbolIcon : IconElement
{
    private static readonly Typeface IconFace = new(new FontFamily("Segoe Fluent Icons, Segoe MDL2 Assets"),
        FontStyles.Normal, FontWeights.Normal, FontStretches.Normal);

    public static readonly DependencyProperty SymbolProperty = DependencyProperty.Register(
        nameof(Symbol), typeof(SymbolRegular), typeof(SymbolIcon),
        new FrameworkPropertyMetadata(SymbolRegular.Empty, FrameworkPropertyMetadataOptions.AffectsRender));

    public SymbolIcon()
    {
    }

    public SymbolIcon(SymbolRegular symbol) => Symbol = symbol;

    public SymbolRegular Symbol
    {
        get => (SymbolRegular)GetValue(SymbolProperty);
        set => SetValue(SymbolProperty, value);
    }

    protected override Size MeasureOverride(Size availableSize) => new(FontSize, FontSize);

    protected override void OnRender(DrawingContext drawingContext)
    {
        if (Symbol == SymbolRegular.Empty)
            return;
        var text = new FormattedText(((char)(int)Symbol).ToString(), CultureInfo.InvariantCulture,
            FlowDirection.LeftToRight, IconFace, FontSize, Foreground, VisualTreeHelper.GetDpi(this).PixelsPerDip);
        drawingContext.DrawText(text, new Point((RenderSize.Width - text.Width) / 2, (RenderSize.Height - text.Height) / 2));
    }
}

/// <summary>A busy indicator; the stand-in draws it as WPF's progress bar.</summary>
public class ProgressRing : System.Windows.Controls.ProgressBar
{
}

/// <summary>A plain WPF text box.</summary>
public class TextBox : System.Windows.Controls.TextBox
{
}
