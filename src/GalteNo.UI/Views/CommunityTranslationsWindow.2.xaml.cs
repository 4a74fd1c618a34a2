using System.Windows;
using GalteNo.UI.ViewModels;
using GalteNo.UI.Views.Modal;
using Button = Wpf.Ui.Controls.Button;

namespace GalteNo.UI.Views;

/// <summary>
/// The community-translations panel for a game, as a window of its own.
/// The ViewModel loads the translations when the window is shown.
/// </summary>
public partial class CommunityTranslationsWindow
{
    public CommunityTranslationsWindow(string title, CommunityTranslationsViewModel viewModel)
    {
        InitializeComponent();

        HeaderSubtitle = title;
        DataContext = viewModel;
        // Loading waits until Loaded so the window shows first; exceptions surface on the UI
        // thread.
        Loaded += async (_, _) => await viewModel.LoadAsync();
    }

    /// <summary>Opens the panel for a game above the current window. Silent if the app services aren't available.</summary>
    public static void Open(int contentId, string title)
    {
        // Returns quietly when the host is not App or the sharing service is not registered, so
        // callers need no check.
        if (Application.Current is not App { Services: { } services }
            || services.GetService(typeof(AppServices.ITranslationSharingService)) is not AppServices.ITranslationSharingService sharing)
        {
            return;
        }

        PlaceOver(new CommunityTranslationsWindow(title, new CommunityTranslationsViewModel(sharing, contentId)));
    }

    private void OnCloseClick(object sender, RoutedEventArgs e) => RequestClose();
}
