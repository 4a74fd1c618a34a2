using CommunityToolkit.Mvvm.Input;
using GalteNo.AppServices;
using GalteNo.Common.Formatting;
using GalteNo.UI.ViewModels;
using GalteNo.UI.Views;

namespace GalteNo.UI.Services;

/// <summary>
/// The tray icon's menu: the recently played games (a pick starts the game), open and exit. It
/// opens at the pointer.
/// </summary>
public sealed class TrayMenuService(IPlaySessionService playSessions, ILibraryService library, IGameLaunchActions launch)
{
    private TrayMenuWindow? _open;

    public async Task ShowAsync(Action restore, Action exit)
    {
        // A menu still open from an earlier click is closed, so only one shows at a time.
        _open?.CloseOnce();
        var recent = await playSessions.GetRecentGamesAsync(5);
        var items = (await library.GetLibraryAsync()).ToDictionary(i => i.ContentId);
        // Declared before the commands capture it and assigned below; a command can only run once
        // the window exists.
        TrayMenuWindow? window = null;
        // Recent games that are no longer in the library are dropped.
        var games = recent.Where(g => items.ContainsKey(g.ContentId)).Select(g =>
        {
            var item = items[g.ContentId];
            // Shows how long ago the game was last started, or its total playtime when no start is
            // recorded.
            var time = g.LastStartedAtUtc is { } started
                ? PersianFormat.Relative(started.ToLocalTime(), DateTime.Now)
                : PersianFormat.Duration(g.Total);
            return new TrayRecentGame(item.ContentTitle, item.CoverImageUrl, time, new AsyncRelayCommand(async () =>
            {
                window?.CloseOnce();
                await launch.PlayAsync(item.ContentId, item.ContentTitle);
            }));
        }).ToList();
        var viewModel = new TrayMenuViewModel(games,
            new RelayCommand(() => { window?.CloseOnce(); restore(); }),
            new RelayCommand(() => { window?.CloseOnce(); exit(); }));
        window = _open = new TrayMenuWindow(viewModel);
        window.ShowAt(System.Windows.Forms.Cursor.Position);
    }
}
