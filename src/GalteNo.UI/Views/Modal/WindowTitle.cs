/*
 * Builds a horizontal row of an icon presenter and a semi-bold title text block, with the Title
 * and Icon properties reading and writing those two children directly.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using Wpf.Ui.Controls;

namespace GalteNo.UI.Views.Modal;

/// <summary>
/// A dialog's icon and title for its own <see cref="ModalWindow.Header"/>, drawn as the frame draws
/// its title row.
/// </summary>
public class WindowTitle : StackPanel
{
    private readonly ContentPresenter _icon = new() { Margin = new Thickness(0, 0, 10, 0), VerticalAlignment = VerticalAlignment.Center };
    private readonly TextBlock _title = new() { FontSize = 16, FontWeight = FontWeights.SemiBold, VerticalAlignment = VerticalAlignment.Center };

    public WindowTitle()
    {
        Orientation = Orientation.Horizontal;
        // Size and colour are set as inherited text properties on the presenter, so the icon
        // content placed in it picks them up; the resource reference follows later changes to that
        // brush.
        _icon.SetValue(TextElement.FontSizeProperty, 22d);
        _icon.SetResourceReference(TextElement.ForegroundProperty, "AccentBlueBrush");
        Children.Add(_icon);
        Children.Add(_title);
    }

    public string Title
    {
        get => _title.Text;
        set => _title.Text = value;
    }

    public IconElement? Icon
    {
        // Reads as null when the presenter holds nothing, or holds anything that is not an
        // IconElement.
        get => _icon.Content as IconElement;
        set => _icon.Content = value;
    }
}
