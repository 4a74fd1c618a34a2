/*
 * Checks several smaller services on a started AppHost. Font import copies a file into the fonts
 * folder and refuses duplicates and non-fonts. An installed record reads as playable on the site
 * state and in the details until its executable disappears. A queued download shows the
 * Downloading badge, and a shortcut is refused for a game with no record. The last test saves
 * limits of one download at 1 KB/s, queues three engine downloads, pauses one, then uses
 * download-now and checks that the paused one leads the waiting queue and is no longer paused.
 */
using GalteNo.AppServices;
using GalteNo.Domain.Downloads;
using GalteNo.Domain.Installation;
using GalteNo.Download;
using GalteNo.Storage;
using GalteNo.Tests.Download;

namespace GalteNo.Tests.AppServices;

[Collection(Storage.StorageCollection.Name)]
public sealed class ServiceMembersTests
{
    [Fact]
    public async Task An_imported_font_is_copied_in_recorded_and_not_taken_twice()
    {
        await using var app = await AppHost.StartAsync();
        var fonts = app.Get<IImportedFontService>();
        var file = Path.Combine(app.Folder, "Nazanin.ttf");
        // 64 bytes starting with four that the import accepts as a font; the text written later is
        // refused.
        File.WriteAllBytes(file, [0, 1, 0, 0, .. new byte[60]]);

        var imported = await fonts.ImportAsync(file, "نازنین", "B Nazanin", hasPersianGlyphs: true);

        Assert.True(File.Exists(Path.Combine(fonts.FontsFolder, imported.Value.FileName)));
        Assert.Equal("B Nazanin", Assert.Single(await fonts.GetAllAsync()).FamilyName);
        // The same file and name again are refused as a duplicate.
        Assert.Equal("Font.Duplicate", (await fonts.ImportAsync(file, "نازنین", "B Nazanin", true)).Error.Code);
        File.WriteAllText(file, "not a font");
        // New names rule out the duplicate check, so only the changed content causes this refusal.
        Assert.Equal("Font.NotAFont", (await fonts.ImportAsync(file, "Other", "Other", true)).Error.Code);
    }

    [Fact]
    public async Task An_installed_game_reads_as_playable_on_the_site_and_in_its_details()
    {
        await using var app = await AppHost.StartAsync();
        var exe = Path.Combine(app.Folder, "game.exe");
        // An empty file is enough: the state depends on the executable existing, as the missing
        // state after deleting it shows.
        File.WriteAllText(exe, string.Empty);
        await app.Get<IInstalledGameRepository>().UpsertAsync(
            new InstalledGame(42, "Game", app.Folder, exe, app.Folder, "v1.0", "Game [v1.0]", DateTime.UtcNow));

        var web = await app.Get<IGameWebStateService>().GetAsync(42);
        var details = await app.Get<IMyGameDetailsService>().GetAsync(42);

        Assert.Equal(("installed", "v1.0", true, true), (web.State, web.Version, web.CanPlay, web.CanPlayTranslated));
        Assert.Equal((GameBadge.Installed, app.Folder, "v1.0"), (details!.Badge, details.InstallPath, details.Version));
        File.Delete(exe);
        Assert.Equal("missing", (await app.Get<IGameWebStateService>().GetAsync(42)).State);
    }

    [Fact]
    public async Task A_queued_download_reads_as_downloading_in_the_games_details()
    {
        await using var app = await AppHost.StartAsync();
        // A Queued status alone, with no engine download behind it, is enough for the Downloading
        // badge.
        await app.Get<IDownloadTaskRepository>().AddAsync(new DownloadTaskInfo(Guid.NewGuid(), 42, "Game", "Game [v1]", "Part 1", 1,
            "https://example.invalid/Game.zip", app.Folder, "Game.zip", null, "Queued", DateTime.UtcNow));

        Assert.Equal(GameBadge.Downloading, (await app.Get<IMyGameDetailsService>().GetAsync(42))!.Badge);
    }

    [Fact]
    public async Task A_shortcut_is_made_only_for_an_installed_game()
    {
        await using var app = await AppHost.StartAsync();

        // Nothing is installed in this app, so the request is refused before any shortcut is made.
        var made = await app.Get<IGameShortcutService>().CreateOrUpdateAsync(42, desktop: true, startMenu: true);

        Assert.Equal("Shortcut.NotInstalled", made.Error.Code);
    }

    [Fact]
    public async Task Download_now_lets_a_paused_group_go_at_the_head_of_the_queue_and_saved_limits_reach_the_engine()
    {
        await using var app = await AppHost.StartAsync();
        using var server = new LoopbackFileServer(256 * 1024);
        var engine = app.Get<IDownloadEngine>();
        var settings = app.Get<ISettingsService>();
        // One download at a time, at 1 KB/s, keeps the rest waiting in the engine's queue.
        Assert.True((await settings.SaveAsync((await settings.GetAsync()) with { ConcurrentDownloads = 1, SpeedLimitKbps = 1 })).IsSuccess);
        Assert.Equal(1, (await settings.GetAsync()).ConcurrentDownloads);
        var tasks = new List<DownloadTaskInfo>();
        // Each part is added to the engine and recorded with its gid. Part 0 is marked Active and
        // the others Queued.
        for (var part = 0; part < 3; part++)
        {
            var gid = (await engine.AddDownloadAsync(server.Url, app.Folder, $"part{part}.bin")).Value;
            var task = new DownloadTaskInfo(Guid.NewGuid(), 42, "Game", "Game [v1]", $"Part {part}", part, server.Url,
                app.Folder, $"part{part}.bin", gid, part == 0 ? "Active" : "Queued", DateTime.UtcNow);
            await app.Get<IDownloadTaskRepository>().AddAsync(task);
            tasks.Add(task);
        }
        // Part 2 is paused before download-now, so the test covers a paused group.
        Assert.True((await app.Get<IDownloadManagerService>().PauseAsync(tasks[2].Id)).IsSuccess);
        // The downloads page polls, and the poll records the pause.
        await app.Get<IDownloadManagerService>().GetAllAsync();

        Assert.True((await app.Get<IDownloadManagerService>().DownloadNowAsync([tasks[2].Id])).IsSuccess);

        var queue = (await engine.GetQueueAsync()).Value;
        // The resumed part now waits at the head of the queue, ahead of part 1, which was queued
        // earlier.
        Assert.Equal(tasks[2].Aria2Gid, queue.Waiting[0]);
        Assert.NotEqual("paused", (await engine.GetStatusAsync(tasks[2].Aria2Gid!)).Value.State);
    }
}
