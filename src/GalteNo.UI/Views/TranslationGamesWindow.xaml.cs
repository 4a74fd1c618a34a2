/*
 * Manages per-game glossaries over the settings window. Each activation reloads the glossary list
 * when the data context is a TranslationSettingsViewModel, and a button's Tag names the game whose
 * glossary window opens.
 */
using System.Windows;
using System.Windows.Controls;
using GalteNo.AppServices;
using GalteNo.UI.ViewModels;
using GalteNo.UI.Views.Modal;
using Wpf.Ui.Controls;

namespace GalteNo.UI.Views;

/// <summary>The per-game glossary manager, shown over the settings window.</summary>
public partial class TranslationGamesWindow : ModalWindow
{
    public TranslationGamesWindow(object viewModel)
    {
        InitializeComponent();
        DataContext = viewModel;
        // Activated fires every time the window regains focus, so the list is reloaded after a
        // glossary window is closed as well.
        Activated += async (_, _) =>
        {
            if (DataContext is TranslationSettingsViewModel settings)
            {
                await settings.RefreshGlossaryAsync();
            }
        };
    }

    private void OnOpenGameGlossaryClick(object sender, RoutedEventArgs e)
    {
        // Buttons whose Tag is not a GameGlossaryInfo are ignored.
        if (sender is FrameworkElement { Tag: GameGlossaryInfo info })
        {
            GameGlossaryWindow.Open(info.ContentId, info.Title);
        }
    }

    private void OnCloseClick(object sender, RoutedEventArgs e) => RequestClose();
}
