/*
 * Runs InstallEngine and UninstallEngine on a temp folder as far as they go off Windows, each
 * ending in NullReferenceException at the registry step. By then, install must have unpacked the
 * launcher and copied the running setup at SystemIntegration.SelfPath beside it under the
 * uninstaller name. Uninstall must find its folder from its own location and delete only the
 * client folder, leaving the sibling games folder. SelfPath is static shared state, so it is
 * restored in finally.
 */
using System.IO.Compression;
using System.Text;
using GalteNo.Installer.Engine;
using GalteNo.Tests.Installation;

namespace GalteNo.Tests.Installer;

/// <summary>
/// Install and uninstall as far as they run off Windows: both stop at the per-user uninstall
/// entry, since Registry.CurrentUser is null here.
/// </summary>
[Collection(nameof(SystemIntegration))]
public sealed class SetupEngineTests
{
    [Fact]
    public void Install_unpacks_the_launcher_with_its_uninstaller_and_uninstall_removes_only_that_folder()
    {
        using var folder = new TempFolder();
        var zip = new MemoryStream();
        using (var archive = new ZipArchive(zip, ZipArchiveMode.Create, leaveOpen: true))
        using (var exe = archive.CreateEntry("GalteNo.exe").Open())
            exe.Write([0x4D, 0x5A]);
        zip.Position = 0;
        // The same manifest JSON as a raw string literal.
        using var payload = new Payload(zip, new MemoryStream(Encoding.UTF8.GetBytes("""{ "Version": "1.4.2", "LauncherExe": "GalteNo.exe" }""")));
        var client = Path.Combine(folder.Path, "Lorvedex", "GalteNo");
        // A file in a sibling folder of the client, which uninstall must leave in place.
        var games = folder.Write(Path.Combine("Lorvedex", "LorvedexApps", "game.bin"));
        var previous = SystemIntegration.SelfPath;
        // The content "setup" lets the copied uninstaller be recognised afterwards.
        SystemIntegration.SelfPath = folder.Write("setup.exe", Encoding.ASCII.GetBytes("setup"));
        try
        {
            Assert.Throws<NullReferenceException>(() => InstallEngine.Run(payload, client, true, new SyncProgress<Tuple<double, string>>(_ => { }), CancellationToken.None));
            Assert.True(File.Exists(Path.Combine(client, "GalteNo.exe")));
            Assert.Equal("setup", File.ReadAllText(Path.Combine(client, SystemIntegration.UninstallerName)));

            // The uninstaller beside the launcher finds its folder without the recorded install.
            SystemIntegration.SelfPath = Path.Combine(client, SystemIntegration.UninstallerName);
            // Empty options, so the folder comes from where the uninstaller itself sits.
            Assert.Equal(client, UninstallEngine.FindInstallFolder(new SetupOptions([])));
            Assert.Throws<NullReferenceException>(() => UninstallEngine.Run(client, new SyncProgress<Tuple<double, string>>(_ => { })));
            Assert.False(Directory.Exists(client));
            Assert.True(File.Exists(games));
        }
        finally
        {
            SystemIntegration.SelfPath = previous;
        }
    }
}
