/*
 * Opens the add-external-game window with a fresh view model built from the game and file picker
 * services. It reports whether a game was added.
 */
using GalteNo.AppServices;
using GalteNo.UI.ViewModels;
using GalteNo.UI.Views;
using GalteNo.UI.Views.Modal;

namespace GalteNo.UI.Services;

public sealed class ExternalGameDialogService : IExternalGameDialogService
{
    private readonly IExternalGameService _games;
    private readonly IFilePickerService _picker;

    public ExternalGameDialogService(IExternalGameService games, IFilePickerService picker)
    {
        _games = games;
        _picker = picker;
    }

    public Task<bool> ShowAsync()
    {
        var dialog = new AddExternalGameWindow(new AddExternalGameViewModel(_games, _picker));
        dialog.PlaceOver();
        // The result is whatever Added holds once PlaceOver returns; Task.FromResult wraps it
        // without any asynchronous work.
        return Task.FromResult(dialog.Added);
    }
}
