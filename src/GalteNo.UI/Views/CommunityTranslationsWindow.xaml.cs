/*
 * Opens the community translations for one game as a modal window that gets its sharing service
 * from the app's service provider. The view model starts loading once the window has loaded.
 */
using System;
using System.Windows;
using Microsoft.Extensions.DependencyInjection;
using GalteNo.AppServices;
using GalteNo.UI.ViewModels;
using GalteNo.UI.Views.Modal;

namespace GalteNo.UI.Views;

/// <summary>
/// Shows the translations shared by the community for one game.
/// </summary>
public partial class CommunityTranslationsWindow : ModalWindow
{
    public CommunityTranslationsWindow(string title, CommunityTranslationsViewModel viewModel)
    {
        InitializeComponent();

        HeaderSubtitle = title;
        DataContext = viewModel;
        // Loading waits for Loaded, so the window is shown before any fetch starts.
        Loaded += async (_, _) => await viewModel.LoadAsync();
    }

    public static void Open(int contentId, string title)
    {
        // Without an App that has services, or without a registered sharing service, Open simply
        // returns and shows nothing.
        if (Application.Current is not App { Services: { } services })
        {
            return;
        }

        var sharing = services.GetService<ITranslationSharingService>();
        if (sharing is null)
        {
            return;
        }

        var window = new CommunityTranslationsWindow(title, new CommunityTranslationsViewModel(sharing, contentId));

        PlaceOver(window);
    }

    private void OnCloseClick(object sender, RoutedEventArgs e) => RequestClose();
}
