using GalteNo.AppServices;

namespace GalteNo.Tests.AppServices;

[Collection(Storage.StorageCollection.Name)]
public sealed class GameUpdateServiceTests
{
    private static string Detail(string boxTitle) =>
        $$"""{"id":42,"title":"Game","type":"game","downloadLinks":[{"title":"{{boxTitle}}","type":"default","links":[]},{"title":"Game Persian Patch [v9.0]","type":"default","links":[]}]}""";

    [Fact]
    public async Task Refresh_reads_the_latest_game_box_from_the_site_and_a_fresh_check_is_not_repeated()
    {
        await using var app = await AppHost.StartAsync();
        app.Site = _ => AppHost.Reply(200, Detail("Game [v1.2]"));
        var updates = app.Get<IGameUpdateService>();

        Assert.Equal(1, await updates.RefreshAsync([42]));
        Assert.Equal("Game [v1.2]", (await updates.GetCachedLatestAsync([42]))[42]);

        app.Site = _ => AppHost.Reply(200, Detail("Game [v1.3]"));
        Assert.Equal(0, await updates.RefreshAsync([42]));
        Assert.Equal(1, await updates.RefreshAsync([42], force: true));
        Assert.Equal("Game [v1.3]", (await updates.GetCachedLatestAsync([42]))[42]);
        Assert.Equal(2, app.Requests.Count(r => r.Line == "GET api/feed/posts/42"));
    }
}
