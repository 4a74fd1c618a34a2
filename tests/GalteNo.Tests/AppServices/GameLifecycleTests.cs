using System.IO.Compression;
using GalteNo.AppServices;
using GalteNo.Domain.Downloads;
using GalteNo.Installation;
using GalteNo.Storage;

namespace GalteNo.Tests.AppServices;

/// <summary>Installing from a finished download: a one-part zip holding one file, on the real services.</summary>
[Collection(Storage.StorageCollection.Name)]
public sealed class GameLifecycleTests
{
    private static async Task<(IGameLifecycleService Lifecycle, string Box)> DownloadedAsync(AppHost app, string entry)
    {
        var box = Directory.CreateDirectory(Path.Combine(app.Folder, "dl", "Game", "Main")).FullName;
        using (var archive = ZipFile.Open(Path.Combine(box, "game.zip"), ZipArchiveMode.Create))
        using (var file = archive.CreateEntry(entry).Open())
            file.Write([0x4D, 0x5A]);
        await app.Get<IDownloadTaskRepository>().AddAsync(new DownloadTaskInfo(Guid.NewGuid(), 42, "Game", "Main", "p1", 0,
            "http://dl/game.zip", box, "game.zip", null, "Complete", DateTime.UtcNow));
        return (app.Get<IGameLifecycleService>(), box);
    }

    [Fact]
    public async Task A_finished_download_is_checked_extracted_and_its_setup_left_for_a_manual_run()
    {
        await using var app = await AppHost.StartAsync();
        var (lifecycle, box) = await DownloadedAsync(app, "Game/setup.exe");

        Assert.True((await lifecycle.InstallFromDownloadAsync(42, Path.Combine(app.Folder, "games"))).IsSuccess);

        // A plain setup.exe is not run by itself: the operation waits for the user to run it.
        await AppHost.WaitUntilAsync(() => lifecycle.GetOperationsAsync().Result.Single().State == "ManualInstallationPending");
        var operation = (await lifecycle.GetOperationsAsync()).Single();
        Assert.Equal(("GenericExe", "Installer.UnknownFramework"), (operation.InstallerFrameworkType, operation.ErrorCode));
        Assert.Equal(Path.Combine(box, "Extracted", "Game", "setup.exe"), operation.InstallerPath);
        Assert.True(File.Exists(operation.InstallerPath));
    }

    [Fact]
    public async Task An_archive_holding_only_a_disc_image_goes_on_to_mount_it()
    {
        await using var app = await AppHost.StartAsync();
        var (lifecycle, _) = await DownloadedAsync(app, "Game/game.iso");

        Assert.True((await lifecycle.InstallFromDownloadAsync(42)).IsSuccess);

        // Mounting needs Windows' PowerShell, so here the run ends at the mount, not at "no installer".
        await AppHost.WaitUntilAsync(() => lifecycle.GetOperationsAsync().Result.Single().State == "MountFailed");
    }

    [Fact]
    public async Task Cancelling_a_running_install_stops_it_so_the_next_one_runs()
    {
        await using var app = await AppHost.StartAsync();
        var (lifecycle, _) = await DownloadedAsync(app, "Game/setup.exe");
        // Another prerequisite install holds the slot, so the run waits at its prerequisites.
        var slot = await PrerequisiteInstallCoordinator.AcquireAsync(default);
        try
        {
            Assert.True((await lifecycle.InstallFromDownloadAsync(42)).IsSuccess);
            await AppHost.WaitUntilAsync(() => lifecycle.GetOperationsAsync().Result.Single().State == "PreparingPrerequisites");
            Assert.True((await lifecycle.CancelAsync((await lifecycle.GetOperationsAsync()).Single().Id)).IsSuccess);

            // Installs run one at a time: a new one gets going only once the cancelled run has ended.
            Assert.True((await lifecycle.InstallFromDownloadAsync(42)).IsSuccess);
            await AppHost.WaitUntilAsync(() => lifecycle.GetOperationsAsync().Result.Single().State == "PreparingPrerequisites");
        }
        finally
        {
            slot.Dispose();
        }
        await AppHost.WaitUntilAsync(() => lifecycle.GetOperationsAsync().Result.Single().State == "ManualInstallationPending");
    }
}
