using System.IO.Compression;
using GalteNo.AppServices;
using GalteNo.Domain.Downloads;
using GalteNo.Storage;

namespace GalteNo.Tests.AppServices;

[Collection(Storage.StorageCollection.Name)]
public sealed class InstallFromDownloadTests
{
    [Fact]
    public async Task A_finished_download_is_checked_extracted_and_its_setup_left_for_a_manual_run()
    {
        await using var app = await AppHost.StartAsync();
        var box = Directory.CreateDirectory(Path.Combine(app.Folder, "dl", "Game", "Main")).FullName;
        using (var archive = ZipFile.Open(Path.Combine(box, "game.zip"), ZipArchiveMode.Create))
        using (var setup = archive.CreateEntry("Game/setup.exe").Open())
            setup.Write([0x4D, 0x5A]);
        await app.Get<IDownloadTaskRepository>().AddAsync(new DownloadTaskInfo(Guid.NewGuid(), 42, "Game", "Main", "p1", 0,
            "http://dl/game.zip", box, "game.zip", null, "Complete", DateTime.UtcNow));
        var lifecycle = app.Get<IGameLifecycleService>();

        Assert.True((await lifecycle.InstallFromDownloadAsync(42, Path.Combine(app.Folder, "games"))).IsSuccess);

        // A plain setup.exe is not run by itself: the operation waits for the user to run it.
        await AppHost.WaitUntilAsync(() => lifecycle.GetOperationsAsync().Result.Single().State == "ManualInstallationPending");
        var operation = (await lifecycle.GetOperationsAsync()).Single();
        Assert.Equal(("GenericExe", "Installer.UnknownFramework"), (operation.InstallerFrameworkType, operation.ErrorCode));
        Assert.Equal(Path.Combine(box, "Extracted", "Game", "setup.exe"), operation.InstallerPath);
        Assert.True(File.Exists(operation.InstallerPath));
    }
}
