/*
 * Shows the download settings window over the app for a view model the caller supplies.
 */
using GalteNo.UI.ViewModels;
using GalteNo.UI.Views;
using GalteNo.UI.Views.Modal;

namespace GalteNo.UI.Services;

public sealed class DownloadSettingsDialogService : IDownloadSettingsDialogService
{
    public void ShowSettings(DownloadSettingsViewModel viewModel) =>
        new DownloadSettingsWindow(viewModel).PlaceOver();
}
