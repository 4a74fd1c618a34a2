using System.Windows;
using System.Windows.Controls;
using GalteNo.UI.ViewModels;

namespace GalteNo.UI.Views;

/// <summary>
/// The settings page: downloads, folders, storage, system, appearance, notifications,
/// translation, and the launcher's updates and about sections.
/// </summary>
public partial class SettingsView : UserControl
{
    public SettingsView()
    {
        InitializeComponent();
        Loaded += OnLoaded;
    }

    /// <summary>Loads the saved settings and the system status each time the page is shown.</summary>
    private async void OnLoaded(object sender, RoutedEventArgs e)
    {
        if (DataContext is SettingsViewModel viewModel)
        {
            await viewModel.InitializeAsync();
        }
    }
}
