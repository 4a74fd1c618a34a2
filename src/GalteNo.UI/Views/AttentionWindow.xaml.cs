using System.Windows;
using GalteNo.UI.ViewModels;
using GalteNo.UI.Views.Modal;
using Button = Wpf.Ui.Controls.Button;

namespace GalteNo.UI.Views;

/// <summary>
/// The attention center. Its row actions navigate the main window, so the
/// panel can be closed for that navigation.
/// </summary>
public partial class AttentionWindow
{
    public AttentionWindow(AttentionCenterViewModel viewModel)
    {
        InitializeComponent();
        DataContext = viewModel;
    }

    /// <summary>Closes the panel so the main window is fully in view for the navigation it commands.</summary>
    public void CloseForNavigation() => Finish(false);

    /// <summary>
    /// Closing always counts as a false result.
    /// </summary>
    private void OnCloseClick(object sender, RoutedEventArgs e) => Finish(false);
}
