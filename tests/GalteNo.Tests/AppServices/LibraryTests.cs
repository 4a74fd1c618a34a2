using GalteNo.AppServices;
using GalteNo.AppServices.Messages;

namespace GalteNo.Tests.AppServices;

[Collection(Storage.StorageCollection.Name)]
public sealed class LibraryTests
{
    [Fact]
    public async Task Favourite_is_stored_announced_and_sent_to_the_site()
    {
        await using var app = await AppHost.StartAsync();
        await app.SignInAsync();
        app.Site = request => AppHost.Reply(200, request.Method == HttpMethod.Get ? "[]" : "{}");
        var announced = new List<FavoriteChangedMessage>();
        app.Get<IAppMessenger>().Subscribe<FavoriteChangedMessage>(announced, announced.Add);

        Assert.True(await app.Get<IFavoritesService>().ToggleFavoriteAsync(42));

        Assert.True(await app.Get<IFavoritesService>().IsFavoriteAsync(42));
        Assert.Contains(announced, m => m is { ContentId: 42, IsFavorite: true });
        await AppHost.WaitUntilAsync(() => app.Requests.Any(r => r.Line == "PUT api/library/42/favorite"));
        var put = app.Requests.First(r => r.Line == "PUT api/library/42/favorite");
        Assert.Contains(AppHost.Token(DateTime.UtcNow).Split('.')[0], put.Cookie);
        Assert.Equal("{\"favorite\":true}", put.Body);
    }
}
