/*
 * Code-behind for a modal global download settings window that binds to its view model. Save
 * closes with true only when the view model reports success, and cancel closes with false. Browse
 * picks a folder and hands it to the view model.
 */
using Microsoft.Win32;
using GalteNo.Common.Results;
using GalteNo.UI.ViewModels;
using System.IO;
using System.Windows;

namespace GalteNo.UI.Views;

/// <summary>
/// The global download settings. Saving is delegated to the ViewModel; the window closes only
/// when saving succeeds.
/// </summary>
public partial class GlobalDownloadSettingsWindow : Views.Modal.ModalWindow
{
    private readonly GlobalDownloadSettingsViewModel _viewModel;

    public GlobalDownloadSettingsWindow(GlobalDownloadSettingsViewModel viewModel)
    {
        InitializeComponent();
        _viewModel = viewModel;
        DataContext = viewModel;
    }

    private async void OnSaveClick(object sender, RoutedEventArgs e)
    {
        // If `SaveAsync` returns false, the window stays open so the user can correct the input.
        if (await _viewModel.SaveAsync())
        {
            Finish(true);
        }
    }

    private void OnCancelClick(object sender, RoutedEventArgs e)
    {
        Finish(false);
    }

    private async void OnBrowseClick(object sender, RoutedEventArgs e)
    {
        var dialog = new OpenFolderDialog
        {
            InitialDirectory = Directory.Exists(_viewModel.DownloadFolder)
                ? _viewModel.DownloadFolder
                : null,
            Title = "پوشه‌ی دانلود را انتخاب کنید"
        };

        // `ShowDialog` returns `bool?`, so only an explicit true continues; false or null counts
        // as cancelled.
        if (true != dialog.ShowDialog(this))
        {
            return;
        }

        // Adding and validating the folder is left entirely to the view model.
        await _viewModel.AddFolderAsync(dialog.FolderName);
    }
}
