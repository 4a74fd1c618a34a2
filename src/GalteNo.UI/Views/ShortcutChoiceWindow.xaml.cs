using System.Windows;
using GalteNo.AppServices;
using GalteNo.UI.Views.Modal;

namespace GalteNo.UI.Views;

/// <summary>
/// Asks where a game's shortcut should go: desktop, start menu, both or neither.
/// </summary>
public partial class ShortcutChoiceWindow : ModalWindow
{
    public ShortcutChoiceWindow(string title, ShortcutChoice current)
    {
        InitializeComponent();
        HeaderSubtitle = title;
        DesktopBox.IsChecked = current.Desktop;
        StartMenuBox.IsChecked = current.StartMenu;
    }

    /// <summary>The ticked places; null until the user confirms.</summary>
    public ShortcutChoice? Choice { get; private set; }

    private void OnOkClick(object sender, RoutedEventArgs e)
    {
        Choice = new ShortcutChoice(DesktopBox.IsChecked == true, StartMenuBox.IsChecked == true);
        Finish(true);
    }

    private void OnCancelClick(object sender, RoutedEventArgs e) => Finish(false);
}
