/*
 * Hosts the game location windows: choosing a library folder for a game, and running a move with
 * progress.
 */
using GalteNo.AppServices;
using GalteNo.Common.Results;
using GalteNo.UI.Views;
using GalteNo.UI.Views.Modal;

namespace GalteNo.UI.Services;

public sealed class GameLocationDialogService : IGameLocationDialogService
{
    public string? ChooseLibrary(
        string title,
        string game,
        string note,
        string confirmText,
        IReadOnlyList<LibraryFolderInfo> libraries,
        IReadOnlyDictionary<string, string> disabled)
    {
        // Each library is paired with its entry in disabled, looked up by path, or null when it
        // has none.
        var choices = libraries.Select(l => new LibraryChoice(l, disabled.GetValueOrDefault(l.Path))).ToList();
        var window = new ChooseLibraryWindow(title, game, note, confirmText, choices);

        // Only a true result from PlaceOver yields the selected path; false or null give null.
        return window.PlaceOver() == true ? window.SelectedPath : null;
    }

    public Task ShowMoveAsync(
        string game,
        Func<IProgress<MoveProgress>, CancellationToken, Task<Result<MoveOutcome>>> run)
    {
        // The move delegate is handed to the window, which supplies progress and cancellation. The
        // returned task is already complete.
        new MoveGameWindow(game, run).PlaceOver();
        return Task.CompletedTask;
    }
}
