/*
 * Play sessions. The first test runs a shell script that sleeps 2 seconds as content 42's
 * executable. It moves the app clock 40 seconds ahead and waits for the exit message, then checks
 * the totals, the closed session and the dashboard's recently played entry. The second test stores
 * a session left open an hour ago and checks that InitializeAsync closes it at its last
 * checkpoint.
 */
using System.Collections.Concurrent;
using GalteNo.AppServices;
using GalteNo.AppServices.Messages;
using GalteNo.Domain.Installation;
using GalteNo.Domain.Playtime;
using GalteNo.Storage;

namespace GalteNo.Tests.AppServices;

[Collection(Storage.StorageCollection.Name)]
public sealed class PlaySessionTests
{
    [Fact]
    public async Task Play_starts_the_game_and_its_exit_closes_the_session_into_the_totals_and_the_dashboard()
    {
        await using var app = await AppHost.StartAsync();
        var folder = Directory.CreateDirectory(Path.Combine(app.Folder, "game")).FullName;
        var script = Path.Combine(folder, "game.sh");
        File.WriteAllText(script, "#!/bin/sh\nsleep 2\n");
        // The script needs its execute bit to be started as a process.
        File.SetUnixFileMode(script, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
        await app.Get<IInstalledGameRepository>().UpsertAsync(new InstalledGame(42, "Game", folder, script, folder, "1.0", "Main", DateTime.UtcNow));
        var sessions = app.Get<IPlaySessionService>();
        // The service is initialised before Play so that it tracks the new session.
        await sessions.InitializeAsync();
        var changes = new ConcurrentQueue<PlaySessionChangedMessage>();
        // A ConcurrentQueue lets the handler enqueue from whichever thread publishes while the
        // test polls.
        app.Get<IAppMessenger>().Subscribe<PlaySessionChangedMessage>(changes, changes.Enqueue);

        var play = await app.Get<ILibraryService>().PlayAsync(42);
        var runningWhilePlaying = sessions.GetRunningContentIds().Contains(42);
        // The clock moves 40 seconds while the script still sleeps. The recorded duration follows
        // the app clock, so it lands between 40 and 45 rather than near the 2 real seconds.
        app.Clock.Offset = TimeSpan.FromSeconds(40);
        await AppHost.WaitUntilAsync(() => changes.Any(m => !m.IsRunning));

        Assert.True(play.IsSuccess);
        Assert.True(runningWhilePlaying);
        Assert.Empty(sessions.GetRunningContentIds());
        var total = await sessions.GetGamePlaytimeAsync(42);
        Assert.Equal(1, total.SessionCount);
        Assert.InRange(total.TotalSeconds, 40, 45);
        var session = Assert.Single(await sessions.GetSessionsAsync(42));
        Assert.Equal((PlaySessionEndReason.Exited, PlayLaunchSource.LibraryButton), (session.EndReason, session.LaunchSource));
        var recent = Assert.Single(await app.Get<IDashboardService>().GetRecentlyPlayedAsync(5));
        Assert.Equal((42, "Game", true, false), (recent.ContentId, recent.Title, recent.IsInstalled, recent.IsRunning));
        // The dashboard total must equal the stored session seconds exactly.
        Assert.Equal(total.TotalSeconds, (long)recent.TotalPlayed.TotalSeconds);
    }

    [Fact]
    public async Task A_session_left_open_by_a_gone_process_closes_at_its_last_checkpoint()
    {
        await using var app = await AppHost.StartAsync();
        var seen = DateTime.UtcNow.AddHours(-1);
        // The session started two minutes before its last checkpoint, has 120 seconds recorded and
        // has no end.
        var open = new PlaySession(Guid.NewGuid(), 7, seen.AddMinutes(-2), null, seen, 120, null, PlayLaunchSource.Shortcut, int.MaxValue, seen.AddMinutes(-2));
        await app.Get<IPlaySessionRepository>().AddAsync(open);

        await app.Get<IPlaySessionService>().InitializeAsync();

        var closed = Assert.Single(await app.Get<IPlaySessionRepository>().GetByContentAsync(7));
        // It ends at the checkpoint with its 120 seconds kept, not at the current time.
        Assert.Equal((seen, 120, PlaySessionEndReason.Reconciled), (closed.EndedAtUtc, closed.DurationSeconds, closed.EndReason));
        Assert.Empty(app.Get<IPlaySessionService>().GetRunningContentIds());
    }
}
