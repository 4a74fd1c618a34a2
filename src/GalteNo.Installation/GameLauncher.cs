using System.Diagnostics;
using GalteNo.Common.Results;
using GalteNo.Domain.Installation;
using Microsoft.Extensions.Logging;

namespace GalteNo.Installation;

/// <summary>
/// Starts an installed game's executable in its working folder and raises
/// <see cref="ProcessExited"/> when that process ends. The pre-launch check runs first, so a game
/// whose executable has gone fails without a start attempt.
/// </summary>
internal sealed class GameLauncher : IGameLauncher
{
    private readonly IPreLaunchValidator _validator;
    private readonly ILogger<GameLauncher> _logger;

    public GameLauncher(IPreLaunchValidator validator, ILogger<GameLauncher> logger)
    {
        _validator = validator;
        _logger = logger;
    }

    public event EventHandler<GameProcessExitedEventArgs>? ProcessExited;

    public async Task<Result<int>> LaunchAsync(InstalledGame game, CancellationToken cancellationToken = default)
    {
        var valid = await _validator.ValidateAsync(game, cancellationToken).ConfigureAwait(false);
        if (valid.IsFailure)
        {
            return Result.Failure<int>(valid.Error);
        }

        var startInfo = new ProcessStartInfo(game.ExecutablePath)
        {
            UseShellExecute = false,
            WorkingDirectory = string.IsNullOrEmpty(game.WorkingDirectory)
                ? Path.GetDirectoryName(game.ExecutablePath) ?? string.Empty
                : game.WorkingDirectory,
        };

        Process process;
        try
        {
            process = ElevatedProcess.Start(startInfo);
        }
        catch (Exception ex) when (ex is System.ComponentModel.Win32Exception or InvalidOperationException)
        {
            _logger.LogError(ex, "Could not start {ContentTitle} from {Path} ({ExceptionType}).", game.ContentTitle, game.ExecutablePath, ex.GetType().Name);
            return Result.Failure<int>(new Error("Launch.StartFailed", "اجرای بازی ممکن نشد: " + ex.Message));
        }

        var processId = process.Id;
        process.Exited += (_, _) =>
        {
            int exitCode;
            try
            {
                exitCode = process.ExitCode;
            }
            catch (InvalidOperationException)
            {
                exitCode = -1;
            }

            process.Dispose();
            _logger.LogInformation("{ContentTitle} (pid {Pid}) exited with code {ExitCode}.", game.ContentTitle, processId, exitCode);
            ProcessExited?.Invoke(this, new GameProcessExitedEventArgs(game.ContentId, processId, exitCode));
        };
        // Set after the handler is attached, so an exit that has already happened is still raised.
        process.EnableRaisingEvents = true;

        _logger.LogInformation("Launched {ContentTitle} (pid {Pid}).", game.ContentTitle, processId);
        return Result.Success(processId);
    }
}
