/*
 * Checks the storage repositories for downloads, installed games, install operations, play
 * sessions and favourites against a StorageHost started for each test. Each test writes through a
 * repository from host.Get and reads back. Where the stored form matters, it queries the table
 * directly with host.SqlAsync, which yields one value. The tests join StorageCollection so that
 * they run one after another.
 */
using GalteNo.Domain.Downloads;
using GalteNo.Domain.Installation;
using GalteNo.Domain.Playtime;
using GalteNo.Storage;
using Microsoft.EntityFrameworkCore;

namespace GalteNo.Tests.Storage;

[Collection(StorageCollection.Name)]
public sealed class GameStoreTests
{
    /// <summary>
    /// A fixed UTC instant, so stored and read-back times compare exactly.
    /// </summary>
    private static readonly DateTime Start = new(2025, 3, 1, 10, 0, 0, DateTimeKind.Utc);

    [Fact]
    public async Task Download_task_link_is_stored_protected_and_an_update_keeps_link_and_file()
    {
        await using var host = await StorageHost.StartAsync();
        var repo = host.Get<IDownloadTaskRepository>();
        var task = new DownloadTaskInfo(Guid.NewGuid(), 7, "Game", "Box", "Part 1", 1,
            "https://example.invalid/a.rar", "/downloads", "a.rar", null, "Queued", Start);

        await repo.AddAsync(task);
        // The update changes status and progress but also tries a new Url and FileName; the
        // asserts expect only the first two to change.
        await repo.UpdateAsync(task with { Status = "Completed", CompletedBytes = 10, Url = "https://example.invalid/b", FileName = "b.rar" });

        var stored = Assert.Single(await repo.GetAllAsync());
        Assert.Equal(("Completed", 10L, task.Url, "a.rar"), (stored.Status, stored.CompletedBytes, stored.Url, stored.FileName));
        // The raw column must differ from the link, so the link is stored in a protected form yet
        // reads back as the original.
        Assert.NotEqual(task.Url, await host.SqlAsync("SELECT Url FROM DownloadTasks"));

        await repo.DeleteAsync(task.Id);
        Assert.Empty(await repo.GetAllAsync());
    }

    [Fact]
    public async Task Installed_game_is_one_row_per_game_and_an_install_operation_one_per_box()
    {
        await using var host = await StorageHost.StartAsync();
        var games = host.Get<IInstalledGameRepository>();
        var game = new InstalledGame(5, "Game", "/g", "/g/game.exe", "/g", "1.0", "Box", Start);
        await games.UpsertAsync(game);
        // A second upsert for content 5 replaces its row rather than adding one.
        await games.UpsertAsync(game with { InstalledVersion = "1.1" });
        // This sets only the last-played time, on the row that already carries version 1.1.
        await games.UpdateLastPlayedAsync(5, Start.AddDays(2));

        var installed = Assert.Single(await games.GetAllAsync());
        Assert.Equal(("1.1", Start.AddDays(2)), (installed.InstalledVersion, installed.LastPlayedAtUtc));

        var operations = host.Get<IInstallationOperationRepository>();
        var operation = new InstallationOperation(Guid.NewGuid(), 5, "Game", "Box", "Extracting", [Guid.NewGuid()], Start, Start);
        await operations.AddAsync(operation);
        Guid[] parts = [Guid.NewGuid(), Guid.NewGuid()];
        // The update replaces the whole list of source task ids, here one id with two new ones.
        await operations.UpdateAsync(operation with { State = "Installing", SourceTaskIds = parts, InstallerExitCode = 0 });

        var read = await operations.GetByContentAndBoxAsync(5, "Box");
        Assert.Equal(("Installing", 0), (read!.State, read.InstallerExitCode));
        Assert.Equal(parts, read.SourceTaskIds);
        // Another operation for the same content and box, differing only in Id, is rejected by the
        // database, so content id and box form a unique pair.
        await Assert.ThrowsAsync<DbUpdateException>(() => operations.AddAsync(operation with { Id = Guid.NewGuid() }));
    }

    [Fact]
    public async Task Play_session_closes_and_lists_newest_first_with_its_launch_source_by_name()
    {
        await using var host = await StorageHost.StartAsync();
        var repo = host.Get<IPlaySessionRepository>();
        var older = new PlaySession(Guid.NewGuid(), 9, Start, Start.AddHours(1), Start.AddHours(1), 3600,
            PlaySessionEndReason.Exited, PlayLaunchSource.Shortcut, 100, Start);
        var open = new PlaySession(Guid.NewGuid(), 9, Start.AddDays(1), null, Start.AddDays(1), 0,
            null, PlayLaunchSource.Translation, 200, Start.AddDays(1));
        await repo.AddAsync(older);
        await repo.AddAsync(open);
        Assert.Equal(open.Id, Assert.Single(await repo.GetOpenAsync()).Id);

        var closed = open with { EndedAtUtc = Start.AddDays(1).AddMinutes(1), DurationSeconds = 60, EndReason = PlaySessionEndReason.Reconciled };
        await repo.UpdateAsync(closed);

        Assert.Empty(await repo.GetOpenAsync());
        // Newest first: closed started a day after older, so it comes first.
        Assert.Equal([closed, older], await repo.GetByContentAsync(9));
        // The launch source is stored as its name, not as a number.
        Assert.Equal("Translation", await host.SqlAsync("SELECT LaunchSource FROM PlaySessions WHERE ProcessId = $pid", ("$pid", 200)));
    }

    [Fact]
    public async Task Play_session_with_an_unknown_stored_launch_source_reads_as_a_library_launch()
    {
        await using var host = await StorageHost.StartAsync();
        var repo = host.Get<IPlaySessionRepository>();
        await repo.AddAsync(new PlaySession(Guid.NewGuid(), 9, Start, null, Start, 0, null, PlayLaunchSource.Shortcut, 1, Start));
        // Plants a name that PlayLaunchSource has no member for.
        await host.SqlAsync("UPDATE PlaySessions SET LaunchSource = $source", ("$source", "Overlay"));

        // An unknown stored name falls back to LibraryButton on read instead of failing.
        Assert.Equal(PlayLaunchSource.LibraryButton, Assert.Single(await repo.GetAllAsync()).LaunchSource);
    }

    [Fact]
    public async Task Favourite_is_kept_once_and_removed()
    {
        await using var host = await StorageHost.StartAsync();
        var repo = host.Get<IFavoriteRepository>();
        await repo.SetFavoriteAsync(3, true);
        // Setting the same favourite twice keeps one row, and setting content 4 to false removes
        // its row, so the table ends with exactly one.
        await repo.SetFavoriteAsync(3, true);
        await repo.SetFavoriteAsync(4, true);
        await repo.SetFavoriteAsync(4, false);

        Assert.Equal([3], await repo.GetAllContentIdsAsync());
        Assert.False(await repo.IsFavoriteAsync(4));
        Assert.Equal(1L, await host.SqlAsync("SELECT COUNT(*) FROM Favorites"));
    }
}
