using System.Windows;
using System.Windows.Controls;
using GalteNo.UI.ViewModels;

namespace GalteNo.UI.Views;

/// <summary>
/// The home page. Tells its view model when it is shown and hidden, and
/// refreshes it on every load.
/// </summary>
public partial class DashboardView
{
    public DashboardView()
    {
        InitializeComponent();

        Loaded += OnLoaded;
        // Unloaded can fire without a later Loaded, so shown and hidden calls pair with each load.
        Unloaded += (_, _) => (DataContext as DashboardViewModel)?.OnHidden();
    }

    /// <summary>
    /// async void because it is an event handler; a failed refresh is raised on the dispatcher.
    /// </summary>
    private async void OnLoaded(object sender, RoutedEventArgs e)
    {
        if (DataContext is DashboardViewModel vm)
        {
            vm.OnShown();
            await vm.RefreshAsync();
        }
    }
}
