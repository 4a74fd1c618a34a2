/*
 * Moves an installed game from one library folder to another on a started AppHost. InstallAsync
 * lays out LibA/Game with bin/game.exe (3000 zero bytes) and data.pak, stores that as content 42's
 * record, and returns the source folder and an empty LibB. One test performs the move and checks
 * the copied files, the last progress report and the rebased record. The other test creates a
 * clashing folder first and then reads the refusal codes from CheckAsync.
 */
using GalteNo.AppServices;
using GalteNo.Domain.Installation;
using GalteNo.Storage;
using GalteNo.Tests.Installation;

namespace GalteNo.Tests.AppServices;

[Collection(Storage.StorageCollection.Name)]
public sealed class GameMoveServiceTests
{
    private static async Task<(string Source, string Library)> InstallAsync(AppHost app)
    {
        var source = Directory.CreateDirectory(Path.Combine(app.Folder, "LibA", "Game")).FullName;
        Directory.CreateDirectory(Path.Combine(source, "bin"));
        File.WriteAllBytes(Path.Combine(source, "bin", "game.exe"), new byte[3000]);
        File.WriteAllText(Path.Combine(source, "data.pak"), "level one");
        await app.Get<IInstalledGameRepository>().UpsertAsync(new InstalledGame(42, "Game", source,
            Path.Combine(source, "bin", "game.exe"), Path.Combine(source, "bin"), "v1", "Game [v1]", DateTime.UtcNow));
        return (source, Directory.CreateDirectory(Path.Combine(app.Folder, "LibB")).FullName);
    }

    [Fact]
    public async Task Move_copies_the_game_and_points_its_record_there()
    {
        await using var app = await AppHost.StartAsync();
        var (source, library) = await InstallAsync(app);
        var reports = new List<MoveProgress>();

        // Each MoveProgress the service reports is appended to reports, and the last one is
        // checked below.
        var moved = await app.Get<IGameMoveService>().MoveAsync(42, library, new SyncProgress<MoveProgress>(reports.Add), CancellationToken.None);

        var target = Path.Combine(library, "Game");
        Assert.Equal(target, moved.Value.NewPath);
        // The old folder goes through the launcher's guarded delete, which refuses Unix roots.
        Assert.Equal(!Directory.Exists(source), moved.Value.OldFolderRemoved);
        Assert.Equal("level one", File.ReadAllText(Path.Combine(target, "data.pak")));
        // The total is the bytes copied: 3000 for game.exe plus 9 for "level one" gives 3009, and
        // the final report shows all of them done.
        Assert.Equal(new MoveProgress(3009, 3009), reports[^1]);
        var game = await app.Get<IInstalledGameRepository>().GetByContentIdAsync(42);
        // All three paths move to the new folder, not just the install path: bin/game.exe and bin
        // both follow the new root.
        Assert.Equal((target, Path.Combine(target, "bin", "game.exe"), Path.Combine(target, "bin")),
            (game!.InstallPath, game.ExecutablePath, game.WorkingDirectory));
    }

    [Fact]
    public async Task A_game_is_not_moved_onto_itself_or_over_a_folder_of_the_same_name()
    {
        await using var app = await AppHost.StartAsync();
        var (source, library) = await InstallAsync(app);
        var moves = app.Get<IGameMoveService>();
        Directory.CreateDirectory(Path.Combine(library, "Game", "old"));

        // A destination equal to the game's current parent folder would move the game onto itself.
        Assert.Equal("Move.SameFolder", (await moves.CheckAsync(42, Path.GetDirectoryName(source))).Error.Code);
        // LibB/Game already exists from the line above, so the move would land on an existing
        // folder.
        Assert.Equal("Move.DestinationExists", (await moves.CheckAsync(42, library)).Error.Code);
        // No record was ever stored for id 7, so the destination, here null, is never looked at.
        Assert.Equal("Move.NotInstalled", (await moves.CheckAsync(7, null)).Error.Code);
    }
}
