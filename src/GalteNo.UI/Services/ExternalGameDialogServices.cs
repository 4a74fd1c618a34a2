using System.Windows;
using Microsoft.Win32;
using GalteNo.AppServices;
using GalteNo.UI.ViewModels;
using GalteNo.UI.Views;
using GalteNo.UI.Views.Modal;

namespace GalteNo.UI.Services;

public sealed class DownloadSettingsDialogService : IDownloadSettingsDialogService
{
	public void ShowSettings(DownloadSettingsViewModel viewModel) =>
		ModalWindow.PlaceOver(new DownloadSettingsWindow(viewModel));
}

/// <summary>
/// An open-file dialog for a single existing file, owned by the main window. The
/// caller gets a path or null.
/// </summary>
public sealed class FilePickerService : IFilePickerService
{
	public string? PickFile(string title, string filter)
	{
		var dialog = new OpenFileDialog { Title = title, Filter = filter, CheckFileExists = true, Multiselect = false };
		// A cancelled dialog (false) and a null result both come back as null.
		return dialog.ShowDialog(Application.Current.MainWindow) == true ? dialog.FileName : null;
	}
}

public sealed class ExternalGameDialogService(IExternalGameService games, IFilePickerService picker) : IExternalGameDialogService
{
	public Task<bool> ShowAsync()
	{
		// The result is whatever Added holds once PlaceOver returns. The task is already complete,
		// and nothing is awaited here.
		var window = new AddExternalGameWindow(new AddExternalGameViewModel(games, picker));
		ModalWindow.PlaceOver(window);
		return Task.FromResult(window.Added);
	}
}
