/*
 * Two library tests. Toggling a favourite stores it, publishes a FavoriteChangedMessage, and sends
 * a PUT carrying the signed-in cookie and a JSON body to the site. A finished download of a
 * favourite game appears on the dashboard as not installed, dated by that download.
 */
using GalteNo.AppServices;
using GalteNo.AppServices.Messages;
using GalteNo.Domain.Downloads;
using GalteNo.Storage;

namespace GalteNo.Tests.AppServices;

[Collection(Storage.StorageCollection.Name)]
public sealed class LibraryTests
{
    [Fact]
    public async Task Favourite_is_stored_announced_and_sent_to_the_site()
    {
        await using var app = await AppHost.StartAsync();
        await app.SignInAsync();
        // The stub answers GETs with an empty array and every other method with an empty object.
        app.Site = request => AppHost.Reply(200, request.Method == HttpMethod.Get ? "[]" : "{}");
        var announced = new List<FavoriteChangedMessage>();
        // The list is both the subscriber and, through Add, the handler that records each message.
        app.Get<IAppMessenger>().Subscribe<FavoriteChangedMessage>(announced, announced.Add);

        Assert.True(await app.Get<IFavoritesService>().ToggleFavoriteAsync(42));

        Assert.True(await app.Get<IFavoritesService>().IsFavoriteAsync(42));
        Assert.Contains(announced, m => m is { ContentId: 42, IsFavorite: true });
        // The site call happens in the background after the toggle returns, so the test polls for
        // it.
        await AppHost.WaitUntilAsync(() => app.Requests.Any(r => r.Line == "PUT api/library/42/favorite"));
        var put = app.Requests.First(r => r.Line == "PUT api/library/42/favorite");
        // The cookie must carry the first dot-separated part of a token built for the current
        // time.
        Assert.Contains(AppHost.Token(DateTime.UtcNow).Split('.')[0], put.Cookie);
        Assert.Equal("{\"favorite\":true}", put.Body);
    }

    [Fact]
    public async Task A_downloaded_favourite_carries_its_download_on_the_dashboard()
    {
        await using var app = await AppHost.StartAsync();
        // Two hours in the past, so that AddedAtUtc can be seen to come from the download record
        // and not from the current time.
        var downloaded = DateTime.UtcNow.AddHours(-2);
        await app.Get<IDownloadTaskRepository>().AddAsync(new DownloadTaskInfo(Guid.NewGuid(), 42, "Game", "Game [v1]", "Part 1", 1,
            "https://example.invalid/Game.zip", app.Folder, "Game.zip", null, "Complete", downloaded));
        await app.Get<IFavoriteRepository>().SetFavoriteAsync(42, true);

        var favourite = Assert.Single(await app.Get<IDashboardService>().GetFavoritesAsync(10));

        // The dashboard's "Downloaded" filter takes a game that is not installed and has this date.
        Assert.Equal((false, downloaded), (favourite.IsInstalled, favourite.AddedAtUtc));
    }
}
