using System.IO;
using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using GalteNo.AppServices;
using GalteNo.Common.Results;
using GalteNo.Domain.Installation;
using GalteNo.UI.Services;

namespace GalteNo.UI.ViewModels;

/// <summary>
/// The single "My games" library page: installed + downloaded games, filter/sort, grid/list
/// view, multi-select, batch operations, and shared per-contentId progress.
/// </summary>
public sealed partial class MyGamesViewModel : ObservableObject
{
    [RelayCommand]
    private async Task MoveGameAsync(MyGameCardViewModel item)
    {
        var game = item?.Item.InstalledGame;
        if (game is null) return;
        var check = await _move.CheckAsync(item.ContentId, null);
        if (check.IsFailure)
        {
            // The failed preflight is reported through the same move dialog by handing it a step
            // that returns the stored error at once, so nothing is moved.
            await _locationDialogs.ShowMoveAsync(item.PrimaryTitle, (_, _) => Task.FromResult(Result.Failure<MoveOutcome>(check.Error)));
            return;
        }
        // Preflight BEFORE the picker: offer only libraries OTHER than the game's current folder
        // (you can't move a game into the place it already is), and if there's nowhere to move it don't
        // open an empty destination list.
        var allFolders = await _libraries.GetAsync();
        // A library counts as holding the game when the install path lies inside its path; those
        // libraries are passed to the picker with a note rather than removed from the list.
        var gameFolders = allFolders.Where(l => LibraryPathLogic.IsInside(l.Path, game.InstallPath)).ToDictionary(l => l.Path, _ => "بازی همین\u200Cجاست");
        // Libraries left over after excluding the game's own; zero means no destination exists,
        // e.g. 2 folders with the game inside one gives 1 candidate.
        var candidates = allFolders.Count - gameFolders.Count;
        if (candidates < 1)
        {
            await _locationDialogs.ShowMoveAsync(item.PrimaryTitle, static (_, _) => Task.FromResult(Result.Failure<MoveOutcome>(new GalteNo.Common.Results.Error("Move.NoOtherLibrary", "پوشه\u200Cی کتابخانه\u200Cی دیگری ندارید؛ از «تنظیمات ← نصب ← پوشه\u200Cهای کتابخانه» یکی اضافه کنید."))));
            return;
        }
        var chosen = _locationDialogs.ChooseLibrary("انتقال بازی", item.PrimaryTitle,
            "فایل\u200Cها به پوشه\u200Cی انتخابی کپی می\u200Cشوند و بعد از اطمینان از کامل\u200Cبودن کپی، پوشه\u200Cی قبلی پاک می\u200Cشود.", "انتقال", allFolders, gameFolders);
        if (chosen is null) return;
        await _locationDialogs.ShowMoveAsync(item.PrimaryTitle,
            (progress, ct) => _move.MoveAsync(item.ContentId, chosen, progress, ct));
        // Reload after the dialog closes so the card reflects the game's new install path, whether
        // the move succeeded or not.
        await InitializeAsync();
    }

    /// <summary>One-time install to a chosen folder WITHOUT changing the default library, via the
    /// GameLifecycleService; afterwards the installations tab of the downloads page is shown.</summary>
    [RelayCommand]
    private async Task InstallInFolderAsync(MyGameCardViewModel item)
    {
        // Only cards that allow automatic install can be installed into a folder; a null card is
        // ignored.
        if (item is null || !item.CanAutoInstall) return;
        var libraries = await _libraries.GetAsync();
        var chosen = _locationDialogs.ChooseLibrary("نصب در پوشه", item.PrimaryTitle,
            "فقط برای همین نصب؛ پوشه\u200Cی اصلی کتابخانه عوض نمی\u200Cشود.", "نصب", libraries, new Dictionary<string, string>());
        if (chosen is null) return;
        var result = await _gameLifecycleService.InstallFromDownloadAsync(item.ContentId, chosen);
        if (result.IsFailure)
        {
            _notificationService.ShowInstallError(item.ContentTitle, result.Error.Message);
            return;
        }
        // Navigation happens only on success; on failure the user stays on this page and sees the
        // error notification.
        _navigationService.NavigateToDownloads();
        await _downloadsViewModel.ShowInstallationsTabCommand.ExecuteAsync(null);
    }

    /// <summary>The ViewModel for the library card that contains the given game — reusing the library's exact card logic
    /// (Play / totals / Explorer …) — for hosts (the Home update banner) that want that card's GREY UPDATE button without
    /// duplicating card logic. Reloads the library if the game just appeared, so the card is present. null if none.</summary>
    public async Task<MyGameCardViewModel?> CardForAsync(int contentId)
    {
        await InitializeAsync().ConfigureAwait(true); // no-op once loaded; picks up a just-installed game
        var card = _all.FirstOrDefault(c => c.Facts.ContentId == contentId);
        if (card is null) return null;
        // A fresh card is built for the host rather than handing out the library's own instance,
        // so it starts without progress until reapplied below.
        var vm = new MyGameCardViewModel(card.Item, card.Facts, this);
        // Re-apply THIS contentId's live progress so its UPDATE button reflects a drain running right now — the
        // library drain is per-contentId shared, so an UPDATE started from Home/Library shows up everywhere.
        if (_progress.TryGetValue(contentId, out var live)) vm.ApplyProgress(live.Percent, live.Indeterminate, live.Text);
        return vm;
    }

    [RelayCommand]
    private void OpenUpdateOnSite(MyGameCardViewModel item)
    {
        // Rejects null cards and non-positive ids, so no web path is built from an invalid id.
        if (item is not { ContentId: > 0 }) return;
        _navigationService.NavigateToWebPath($"/content/{item.ContentId}");
    }
}
