/*
 * Modal window bound to the given view model, which starts loading once the window has loaded; the
 * open-site button sets OpenSite and finishes with a true result, the close button with false.
 */
using GalteNo.UI.ViewModels;
using GalteNo.UI.Views.Modal;

namespace GalteNo.UI.Views;

public partial class TicketsWindow : ModalWindow
{
    public TicketsWindow(TicketsViewModel viewModel)
    {
        InitializeComponent();
        DataContext = viewModel;
        Loaded += async (_, _) => await viewModel.LoadAsync();
    }

    public bool OpenSite { get; private set; }

    private void OnCloseClick(object sender, System.Windows.RoutedEventArgs e) => Finish(dialogResult: false);

    private void OnOpenSiteClick(object sender, System.Windows.RoutedEventArgs e)
    {
        // Set before Finish, so the flag already holds when the caller reads the dialog result.
        OpenSite = true;
        Finish(dialogResult: true);
    }
}
