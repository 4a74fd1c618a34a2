/*
 * Runs the library page view model on the real services of an AppHost, with real launch and
 * management actions, over games written straight into the installed-games repository. The test
 * covers sorting by title and by install date, the count of visible installed games, the hidden
 * filter, a filter name that does not exist, and search. Site requests are answered with an empty
 * JSON array, so only the locally installed games appear.
 */
using GalteNo.AppServices;
using GalteNo.Domain.Installation;
using GalteNo.Installation;
using GalteNo.Storage;
using GalteNo.Tests.AppServices;
using GalteNo.UI.Services;
using GalteNo.UI.ViewModels;

namespace GalteNo.Tests.UI;

[Collection(Storage.StorageCollection.Name)]
public sealed class MyGamesTests
{
    /// <summary>The library page on the real services, with the launcher's own launch and management actions.</summary>
    private static MyGamesViewModel Page(AppHost app)
    {
        // The navigation service and several page arguments are given null!; they are not
        // dereferenced on the paths this test takes, or it would fail with a
        // NullReferenceException.
        var navigation = new NavigationService(null!);
        var launch = new GameLaunchActions(app.Get<ILibraryService>(), app.Get<ITranslationSessionService>(),
            new TranslationGuidanceDialogService(app.Get<ITranslationSettingsService>()),
            app.Get<IGameTranslationProfileService>(), app.Get<INotificationService>(), app.Get<ITranslatorFeature>());
        var management = new GameManagementActions(app.Get<IUninstallService>(), new UninstallConfirmationDialogService(),
            app.Get<INotificationService>(), app.Get<IGameShortcutService>(), app.Get<IShortcutPreferenceService>());
        return new MyGamesViewModel(app.Get<ILibraryService>(), navigation, app.Get<IAppMessenger>(), app.Get<IGameLauncher>(), app.Get<INotificationService>(),
            app.Get<IGameLifecycleService>(), app.Get<ITranslationSessionService>(), launch, app.Get<ITranslatorFeature>(),
            app.Get<IPlaySessionService>(), app.Get<IDownloadManagerService>(), app.Get<IInstalledGameStateChecker>(),
            app.Get<IFavoritesService>(), app.Get<IMyGamesPreferencesService>(), management, null!, app.Get<IInstallHealthService>(),
            app.Get<IMyGamesStateService>(), app.Get<IGameUpdateService>(), app.Get<ILibraryFoldersService>(), app.Get<IGameMoveService>(),
            null!, null!, null!, app.Get<ISiteLibraryService>(), app.Get<IDashboardService>(), app.Get<ICollectionsSyncService>());
    }

    /// <summary>
    /// Creates a game folder with a game.exe inside and records the game as installed daysAgo days
    /// before now, so daysAgo alone sets the install-date order.
    /// </summary>
    private static async Task InstallAsync(AppHost app, int id, string title, int daysAgo)
    {
        var folder = Directory.CreateDirectory(Path.Combine(app.Folder, "games", id.ToString())).FullName;
        var exe = Path.Combine(folder, "game.exe");
        // An empty executable is written so the path the record points at exists on disk.
        await File.WriteAllTextAsync(exe, "");
        await app.Get<IInstalledGameRepository>().UpsertAsync(new InstalledGame(id, title, folder, exe, folder, "1.0", title,
            DateTime.UtcNow.AddDays(-daysAgo)));
    }

    [Fact]
    public async Task Library_sorts_filters_and_searches_the_installed_games()
    {
        await using var app = await AppHost.StartAsync();
        app.Site = request => AppHost.Reply(200, "[]");
        await InstallAsync(app, 1, "Bravo", 3);
        await InstallAsync(app, 2, "Alpha", 1);
        await InstallAsync(app, 3, "Charlie", 2);
        await InstallAsync(app, 4, "Delta", 4);
        // Delta is hidden, so it is absent from the default list and from the installed count.
        await app.Get<IMyGamesStateService>().SetHiddenAsync(4, true);
        var page = Page(app);

        await page.InitializeAsync();
        page.SetSortCommand.Execute(nameof(MyGamesSort.Title));
        Assert.Equal(["Alpha", "Bravo", "Charlie"], page.Items.Select(i => i.ContentTitle));
        page.SetSortCommand.Execute(nameof(MyGamesSort.InstallDate));
        // Install date sorts newest first: Alpha (1 day ago), Charlie (2), then Bravo (3).
        Assert.Equal(["Alpha", "Charlie", "Bravo"], page.Items.Select(i => i.ContentTitle));
        Assert.Equal(3, page.InstalledCount);
        // With one game hidden, the hidden filter is shown.
        Assert.True(page.ShowHiddenFilter);

        page.SetFilterCommand.Execute(nameof(MyGamesFilter.Hidden));
        Assert.Equal(["Delta"], page.Items.Select(i => i.ContentTitle));

        // A filter name that matches no MyGamesFilter value falls back to All.
        page.SetFilterCommand.Execute("NoSuchFilter");
        Assert.Equal(MyGamesFilter.All, page.Filter);
        // "rav" matches part of Bravo's title, and setting search text also opens the search box.
        page.SearchText = "rav";
        Assert.Equal(["Bravo"], page.Items.Select(i => i.ContentTitle));
        Assert.True(page.IsSearchOpen);
        // A search with no match empties the list and sets a status message.
        page.SearchText = "zzz";
        Assert.Empty(page.Items);
        Assert.Equal("نتیجه\u200Cای برای این جستجو پیدا نشد.", page.StatusMessage);
    }
}
