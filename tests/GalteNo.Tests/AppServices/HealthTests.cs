/*
 * Checks the install health of three ids. Id 3 is a real folder whose record points at a missing
 * old.exe while Hollow_Knight.exe sits beside it. Id 4 is an external record whose folder does not
 * exist. Id 5 has no record.
 */
using GalteNo.AppServices;
using GalteNo.Domain.Installation;
using GalteNo.Storage;

namespace GalteNo.Tests.AppServices;

[Collection(Storage.StorageCollection.Name)]
public sealed class HealthTests
{
    [Fact]
    public async Task Health_names_what_is_missing_and_finding_the_executable_repairs_the_record()
    {
        await using var app = await AppHost.StartAsync();
        var folder = Directory.CreateDirectory(Path.Combine(app.Folder, "Hollow Knight")).FullName;
        var exe = Path.Combine(folder, "Hollow_Knight.exe");
        File.WriteAllText(exe, "MZ");
        var installed = app.Get<IInstalledGameRepository>();
        var game = new InstalledGame(3, "Hollow Knight", folder, exe, folder, "1.0", "Main", DateTime.UtcNow);
        // The record keeps the right folder but a wrong executable, so the check reports a path
        // issue rather than missing files.
        await installed.UpsertAsync(game with { ExecutablePath = Path.Combine(folder, "old.exe") });
        // An external game with a missing folder is offered only record removal, and
        // FindExecutable is refused for it with Health.External.
        await installed.UpsertAsync(new InstalledGame(4, "Gone", Path.Combine(app.Folder, "none"), "x.exe", "", "1", "Main", DateTime.UtcNow, IsExternal: true));
        var health = app.Get<IInstallHealthService>();

        var broken = await health.CheckAsync(3);
        // The order matters: the second check of id 3 runs after FindExecutable has written the
        // found path back, so it sees a healthy record.
        var repaired = await health.FindExecutableAsync(3);
        var healthy = await health.CheckAsync(3);
        var external = await health.CheckAsync(4);
        var absent = await health.CheckAsync(5);

        Assert.Equal(HealthStatus.HasPathIssue, broken.Status);
        Assert.Equal([HealthAction.FindExecutable, HealthAction.RemoveRecord], broken.Actions);
        Assert.Equal(exe, repaired.Value);
        Assert.Equal(exe, (await installed.GetByContentIdAsync(3))!.ExecutablePath);
        Assert.Equal((HealthStatus.Healthy, 0), (healthy.Status, healthy.Actions.Count));
        Assert.Equal(HealthStatus.FilesMissing, external.Status);
        Assert.Equal([HealthAction.RemoveRecord], external.Actions);
        Assert.Equal("Health.External", (await health.FindExecutableAsync(4)).Error.Code);
        Assert.Equal(HealthStatus.NotInstalled, absent.Status);
    }
}
