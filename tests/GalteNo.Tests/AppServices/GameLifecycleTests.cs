using System.IO.Compression;
using GalteNo.AppServices;
using GalteNo.Domain.Downloads;
using GalteNo.Storage;

namespace GalteNo.Tests.AppServices;

[Collection(Storage.StorageCollection.Name)]
public sealed class GameLifecycleTests
{
    [Fact]
    public async Task An_archive_holding_only_a_disc_image_goes_on_to_mount_it()
    {
        await using var app = await AppHost.StartAsync();
        using (var zip = ZipFile.Open(Path.Combine(app.Folder, "Game.zip"), ZipArchiveMode.Create))
            zip.CreateEntry("Game/game.iso").Open().Dispose();
        await app.Get<IDownloadTaskRepository>().AddAsync(new DownloadTaskInfo(Guid.NewGuid(), 42, "Game", "Game [v1]", "Part 1", 1,
            "https://example.invalid/Game.zip", app.Folder, "Game.zip", null, "Complete", DateTime.UtcNow));
        var lifecycle = app.Get<IGameLifecycleService>();

        Assert.True((await lifecycle.InstallFromDownloadAsync(42)).IsSuccess);

        // Mounting needs Windows' PowerShell, so here the run ends at the mount, not at "no installer".
        await AppHost.WaitUntilAsync(() => lifecycle.GetOperationsAsync().Result.Single().State == "MountFailed");
    }
}
