/*
 * Drives the download queue through the orchestrator and real aria2c against a loopback file
 * server. It checks that every link of a box becomes a task under folder/title/box, and that
 * reorder, pause, resume and remove act on single tasks. It also checks that a title made only of
 * dots cannot climb out of the download folder.
 */
using GalteNo.AppServices;
using GalteNo.Domain.Content;
using GalteNo.Download;
using GalteNo.Tests.Download;

namespace GalteNo.Tests.AppServices;

/// <summary>The queue on the real aria2c, one part at a time and slowed, against a loopback server.</summary>
[Collection(Storage.StorageCollection.Name)]
public sealed class DownloadQueueTests
{
    [Fact]
    public async Task Queue_adds_every_part_then_pauses_resumes_reorders_and_removes()
    {
        // Each part is a 2 MiB file, large enough to still be in flight while the queue is
        // changed.
        using var server = new LoopbackFileServer(2 * 1024 * 1024);
        await using var app = await AppHost.StartAsync();
        var engine = app.Get<IDownloadEngine>();
        Assert.True((await engine.EnsureReadyAsync()).IsSuccess);
        Assert.True((await engine.UpdateGlobalOptionsAsync(1, 64)).IsSuccess);
        var box = new DownloadBox
        {
            Title = "Main",
            IsPurchaseRequired = false,
            Links = [.. new[] { "p1", "p2", "p3" }.Select(p => new DownloadLink { Title = p, SizeMb = 2, Url = server.Url.Replace("file", p) })],
        };
        var queue = app.Get<IDownloadManagerService>();

        Assert.True((await app.Get<IDownloadOrchestrator>().StartDownloadAsync(42, "Game", box, null, Path.Combine(app.Folder, "dl"))).IsSuccess);
        var added = (await queue.GetAllAsync()).OrderBy(v => v.PartTitle).ToList();
        // Ids are taken after sorting by part title, so p1, p2 and p3 match their titles.
        var (p1, p2, p3) = (added[0].Id, added[1].Id, added[2].Id);
        // Listing p3 before p2 leaves p1 first, giving positions p1=1, p3=2, p2=3.
        Assert.True((await queue.ReorderQueueAsync([p3, p2])).IsSuccess);
        var reordered = await queue.GetAllAsync();
        Assert.True((await queue.PauseAsync(p1)).IsSuccess);
        // Pausing reaches aria2 asynchronously, so the status is polled until it reads Paused.
        await AppHost.WaitUntilAsync(() => queue.GetAllAsync().Result.Single(v => v.Id == p1).Status == "Paused");
        Assert.True((await queue.ResumeAsync(p1)).IsSuccess);
        var resumed = await queue.GetAllAsync();
        Assert.True((await queue.RemoveAsync(p2)).IsSuccess);
        var left = await queue.GetAllAsync();

        Assert.Equal(["p1", "p2", "p3"], added.Select(v => v.PartTitle));
        Assert.All(added, v => Assert.Equal(Path.Combine(app.Folder, "dl", "Game", "Main"), v.DestinationDirectory));
        Assert.Equal([1, 3, 2], new[] { p1, p2, p3 }.Select(id => reordered.Single(v => v.Id == id).QueuePosition));
        Assert.NotEqual("Paused", resumed.Single(v => v.Id == p1).Status);
        Assert.Equal(new[] { p1, p3 }.Order(), left.Select(v => v.Id).Order());
        // A removed task is gone from the queue, so pausing it gives Download.NotFound.
        Assert.Equal("Download.NotFound", (await queue.PauseAsync(p2)).Error.Code);
        // Starting a download also posts an event for content 42 to the site in the background.
        await AppHost.WaitUntilAsync(() => app.Requests.Any(r => r.Line == "POST api/content/42/events"));
    }

    [Fact]
    public async Task A_title_of_dots_stays_inside_the_download_folder()
    {
        using var server = new LoopbackFileServer(1024);
        await using var app = await AppHost.StartAsync();
        var box = new DownloadBox { Title = "Main", IsPurchaseRequired = false, Links = [new DownloadLink { Title = "p1", SizeMb = 1, Url = server.Url }] };

        // The title ".." must become the folder "_" instead of resolving to the parent directory.
        Assert.True((await app.Get<IDownloadOrchestrator>().StartDownloadAsync(42, "..", box, null, Path.Combine(app.Folder, "dl"))).IsSuccess);

        var task = Assert.Single(await app.Get<IDownloadManagerService>().GetAllAsync());
        Assert.Equal(Path.Combine(app.Folder, "dl", "_", "Main"), task.DestinationDirectory);
    }
}
