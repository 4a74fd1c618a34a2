/*
 * Drives the playtime and collections sync services through AppHost, which records each outgoing
 * request under a method-and-path line and lets a test swap the remote site's replies through its
 * Site delegate. PlayedAsync writes finished sessions straight into the play-session repository.
 * SentGames reads the games array of the newest playtime upload. Each test acts through the
 * services first, then asserts on app.Requests and stored state.
 */
using System.Text.Json.Nodes;
using GalteNo.AppServices;
using GalteNo.Domain.Account;
using GalteNo.Domain.Playtime;
using GalteNo.Storage;

namespace GalteNo.Tests.AppServices;

/// <summary>
/// Putting the class in the named collection makes xUnit run it one at a time with every other
/// class in that collection.
/// </summary>
[Collection(Storage.StorageCollection.Name)]
public sealed class SyncTests
{
    private static async Task PlayedAsync(AppHost app, int contentId, int seconds)
    {
        // Each seeded session ends an hour ago and starts the given number of seconds before that,
        // so its length equals seconds.
        var end = DateTime.UtcNow.AddHours(-1);
        await app.Get<IPlaySessionRepository>().AddAsync(new PlaySession(
            Guid.NewGuid(), contentId, end.AddSeconds(-seconds), end, end, seconds, PlaySessionEndReason.Exited, PlayLaunchSource.LibraryButton, 1, end));
    }

    /// <summary>
    /// Last picks the newest playtime PUT and throws if none has been sent, so call it only after
    /// an upload.
    /// </summary>
    private static JsonArray? SentGames(AppHost app) =>
        JsonNode.Parse(app.Requests.Last(r => r.Line == "PUT api/playtime").Body!)!["games"]!.AsArray();

    [Fact]
    public async Task Playtime_sends_whole_minutes_once_and_again_only_when_they_grow()
    {
        await using var app = await AppHost.StartAsync();
        var sync = app.Get<IPlaytimeSyncService>();
        await PlayedAsync(app, 1, 125);
        await PlayedAsync(app, 2, 50);

        // Before sign-in the sync still reports success but uploads nothing, as the next assertion
        // checks.
        Assert.True((await sync.SyncAsync()).IsSuccess);
        Assert.DoesNotContain(app.Requests, r => r.Line == "PUT api/playtime");
        await app.SignInAsync();
        await sync.SyncAsync();
        var first = SentGames(app);
        // A second sync with no new play must not upload again, so the PUT count is taken before
        // more play is added.
        await sync.SyncAsync();
        var calls = app.Requests.Count(r => r.Line == "PUT api/playtime");
        // Adding 60 seconds lifts content 1 from 125 to 185 seconds, which is 2 to 3 whole
        // minutes, so an upload is due again. Content 2, at 50 seconds, never reaches a minute and
        // is never sent.
        await PlayedAsync(app, 1, 60);
        // From here the site answers 401, yet the 3-minute upload is still recorded in Requests,
        // and the refusal moves the account to Expired.
        app.Site = _ => AppHost.Reply(401, "{}");
        var refused = await sync.SyncAsync();

        Assert.Equal((1, 2), ((int)first![0]!["contentId"]!, (int)first[0]!["totalMinutes"]!));
        Assert.Single(first);
        Assert.Equal(1, calls);
        Assert.Equal(3, (int)SentGames(app)![0]!["totalMinutes"]!);
        Assert.True(refused.IsFailure);
        Assert.Equal(AccountState.Expired, app.Get<IAccountSessionService>().State);
    }

    [Fact]
    public async Task Collections_push_the_newer_device_copy_and_take_a_newer_account_copy()
    {
        await using var app = await AppHost.StartAsync();
        await app.SignInAsync();
        var state = app.Get<IMyGamesStateService>();
        await state.CreateManualCollectionAsync("Mine", [4]);
        // The fake site adopts stamp, a day ahead, as the account copy's time whenever a PUT
        // arrives, and the device is expected to keep that returned time.
        var stamp = DateTime.UtcNow.AddDays(1);
        string? remote = "[]";
        var remoteStamp = DateTime.UtcNow.AddDays(-1);
        // A PUT stores the posted json string and moves remoteStamp to stamp. Every request is
        // then answered with the current copy and its time.
        app.Site = request =>
        {
            if (request.Method == HttpMethod.Put)
            {
                remote = JsonNode.Parse(request.Content!.ReadAsStringAsync().Result)!["json"]!.GetValue<string>();
                remoteStamp = stamp;
            }
            return AppHost.Reply(200, new JsonObject { ["json"] = remote, ["updatedAtUtc"] = remoteStamp }.ToJsonString());
        };
        var sync = app.Get<ICollectionsSyncService>();
        var pulled = 0;
        sync.Pulled += (_, _) => pulled++;

        // The device copy holding the new collection is newer than a remote copy a day old, so it
        // is pushed, and the device records the returned stamp and owner.
        Assert.True((await sync.SyncAsync()).IsSuccess);
        var pushed = await state.GetAsync();
        // The remote copy is now a minute past the device's stamp, with a padded name, an empty
        // filter and a repeated game id, to show what a pull normalises.
        remote = """[{"id":"r1","name":" Remote ","filter":"","gameIds":[7,7]}]""";
        remoteStamp = stamp.AddMinutes(1);
        await sync.SyncAsync();
        var taken = await state.GetAsync();

        Assert.Contains("Mine", JsonNode.Parse(app.Requests.First(r => r.Line == "PUT api/library/collections").Body!)!["json"]!.GetValue<string>());
        Assert.Equal((stamp, "09120000000"), (pushed.CollectionsUpdatedAtUtc, pushed.CollectionsOwner));
        var collection = Assert.Single(taken.Collections);
        // On pull the name is trimmed, an empty filter is read as All and duplicate ids collapse
        // to one. Pulled fired once, only for this take and not for the earlier push.
        Assert.Equal(("r1", "Remote", "All"), (collection.Id, collection.Name, collection.Filter));
        Assert.Equal([7], collection.GameIds!);
        Assert.Equal(1, pulled);
    }
}
