/*
 * Checks update detection against a stubbed site for a game recorded at "Game [v1.0]". Detail
 * builds the post JSON for id 42, with a game box of the given title and a patch box. The first
 * refresh finds v1.2, caches it and raises a notification keyed by that title. A second unforced
 * refresh counts 0. Only the forced one fetches v1.3.
 */
using GalteNo.AppServices;
using GalteNo.Domain.Installation;
using GalteNo.Storage;

namespace GalteNo.Tests.AppServices;

[Collection(Storage.StorageCollection.Name)]
public sealed class GameUpdateServiceTests
{
    /// <summary>
    /// The patch box carries a higher version than either game box, yet the cached latest is always
    /// the game box title.
    /// </summary>
    private static string Detail(string boxTitle) =>
        $$"""{"id":42,"title":"Game","type":"game","downloadLinks":[{"title":"{{boxTitle}}","type":"default","links":[]},{"title":"Game Persian Patch [v9.0]","type":"default","links":[]}]}""";

    [Fact]
    public async Task Refresh_reads_the_latest_game_box_tells_of_a_newer_build_and_does_not_repeat_a_fresh_check()
    {
        await using var app = await AppHost.StartAsync();
        app.Site = _ => AppHost.Reply(200, Detail("Game [v1.2]"));
        await app.Get<IInstalledGameRepository>().UpsertAsync(
            new InstalledGame(42, "Game", app.Folder, "game.exe", app.Folder, "v1.0", "Game [v1.0]", DateTime.UtcNow));
        var updates = app.Get<IGameUpdateService>();

        Assert.Equal(1, await updates.RefreshAsync([42]));
        Assert.Equal("Game [v1.2]", (await updates.GetCachedLatestAsync([42]))[42]);
        Assert.Contains(app.Get<INotificationCenter>().Items, n => n.ExternalId == "update:42:Game [v1.2]");

        app.Site = _ => AppHost.Reply(200, Detail("Game [v1.3]"));
        Assert.Equal(0, await updates.RefreshAsync([42]));
        Assert.Equal(1, await updates.RefreshAsync([42], force: true));
        Assert.Equal("Game [v1.3]", (await updates.GetCachedLatestAsync([42]))[42]);
        // Only two fetches happened: the unforced refresh right after a fresh check sent no
        // request.
        Assert.Equal(2, app.Requests.Count(r => r.Line == "GET api/feed/posts/42"));
    }
}
