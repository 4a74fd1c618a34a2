/*
 * Tests IGameLauncher with a shell script standing in for a game. Launching must run it with the
 * install folder as working directory and raise ProcessExited with the content id, process id and
 * exit code. A path to a file that does not exist must be refused with Launch.ExecutableNotFound,
 * with no exit event raised.
 */
using GalteNo.Domain.Installation;
using GalteNo.Installation;
using Microsoft.Extensions.DependencyInjection;

namespace GalteNo.Tests.Installation;

public sealed class GameLauncherTests : IDisposable
{
    private readonly TempFolder _folder = new();
    private readonly ServiceProvider _services = InstallationServices.Build();

    /// <summary>
    /// Content id 42 and the temp folder as both install and working folder; only the executable
    /// path varies.
    /// </summary>
    private InstalledGame Game(string executablePath) =>
        new(42, "Test Game", _folder.Path, executablePath, _folder.Path, "1.0", "Main", DateTime.UtcNow);

    [Fact]
    public async Task Starts_the_game_in_its_folder_and_reports_its_exit()
    {
        // The script proves it ran in the working folder by leaving a file there.
        var script = _folder.Write("game.sh", "#!/bin/sh\necho started > ran.txt\nexit 3\n"u8.ToArray());
        // The execute bit lets the OS run the script directly through its shebang line.
        File.SetUnixFileMode(script, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
        var launcher = _services.GetRequiredService<IGameLauncher>();
        // RunContinuationsAsynchronously keeps the awaiting test off the thread that raises the
        // event; TrySetResult ignores a second raise.
        var exited = new TaskCompletionSource<GameProcessExitedEventArgs>(TaskCreationOptions.RunContinuationsAsynchronously);
        launcher.ProcessExited += (_, e) => exited.TrySetResult(e);

        var launch = await launcher.LaunchAsync(Game(script));
        // The ten-second cap turns a lost event into a failure instead of a hang.
        var exit = await exited.Task.WaitAsync(TimeSpan.FromSeconds(10));

        Assert.True(launch.IsSuccess);
        // launch.Value is the started process id and must match the one in the exit event; 3 is
        // the script's exit status.
        Assert.Equal((42, launch.Value, 3), (exit.ContentId, exit.ProcessId, exit.ExitCode));
        Assert.True(File.Exists(Path.Combine(_folder.Path, "ran.txt")));
    }

    [Fact]
    public async Task Missing_executable_is_refused_before_any_start()
    {
        var launcher = _services.GetRequiredService<IGameLauncher>();
        var raised = false;
        launcher.ProcessExited += (_, _) => raised = true;

        var launch = await launcher.LaunchAsync(Game(Path.Combine(_folder.Path, "missing.exe")));

        Assert.Equal("Launch.ExecutableNotFound", launch.Error.Code);
        Assert.False(raised);
    }

    public void Dispose()
    {
        _services.Dispose();
        _folder.Dispose();
    }
}
