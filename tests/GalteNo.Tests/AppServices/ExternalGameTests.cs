/*
 * Adds a game from its own executable and removes it again, on a started AppHost. AddAsync writes
 * a two-byte file into a "My Game" folder under the app folder and registers it with a padded
 * title. The first test reads the stored record and then tries the same file a second time. The
 * second test uninstalls the game and checks that the record is gone while the file stays on disk.
 */
using GalteNo.AppServices;
using GalteNo.Storage;

namespace GalteNo.Tests.AppServices;

/// <summary>A game the user adds from its own executable, and its removal.</summary>
[Collection(Storage.StorageCollection.Name)]
public sealed class ExternalGameTests
{
    private static async Task<(string Exe, int Id)> AddAsync(AppHost app)
    {
        var exe = Path.Combine(Directory.CreateDirectory(Path.Combine(app.Folder, "My Game")).FullName, "game.exe");
        File.WriteAllBytes(exe, [0x4D, 0x5A]);
        // The spaces around the title let the first test check that it is stored trimmed. Value
        // assumes the add succeeded.
        return (exe, (await app.Get<IExternalGameService>().AddAsync(new ExternalGameRequest(exe, " My Game ", null, null))).Value);
    }

    [Fact]
    public async Task An_added_game_is_recorded_as_external_and_the_same_file_is_not_taken_twice()
    {
        await using var app = await AppHost.StartAsync();

        var (exe, id) = await AddAsync(app);

        var game = await app.Get<IInstalledGameRepository>().GetByContentIdAsync(id);
        // A game added this way gets a negative content id.
        Assert.True(id < 0);
        Assert.Equal(("My Game", Path.GetDirectoryName(exe), true), (game!.ContentTitle, game.InstallPath, game.IsExternal));
        var again = await app.Get<IExternalGameService>().AddAsync(new ExternalGameRequest(exe, "Other", null, null));
        Assert.Equal("External.Duplicate", again.Error.Code);
        Assert.True((await app.Get<IExternalGameService>().PreviewAsync(exe)).AlreadyAdded);
    }

    [Fact]
    public async Task Uninstalling_an_external_game_forgets_it_and_leaves_its_files()
    {
        await using var app = await AppHost.StartAsync();
        var (exe, id) = await AddAsync(app);

        // File deletion is requested, yet the executable must survive, because external files are
        // not the launcher's to delete.
        Assert.True((await app.Get<IUninstallService>().UninstallGameAsync(id, deleteDownloadFiles: true)).IsSuccess);

        Assert.Null(await app.Get<IInstalledGameRepository>().GetByContentIdAsync(id));
        Assert.True(File.Exists(exe));
    }
}
