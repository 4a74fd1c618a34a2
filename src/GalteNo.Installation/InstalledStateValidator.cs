/*
 * Acts as both pre-launch validator and installed-state checker, both answering with the same
 * synchronous check that the game's executable file still exists.
 */
using System.IO;
using GalteNo.Common.Results;
using GalteNo.Domain.Installation;

namespace GalteNo.Installation;

internal sealed class InstalledStateValidator : IPreLaunchValidator, IInstalledGameStateChecker
{
    public Task<Result> ValidateAsync(InstalledGame game, CancellationToken cancellationToken = default) =>
        Task.FromResult(CheckExecutableExists(game));

    public Task<Result> CheckAsync(InstalledGame game, CancellationToken cancellationToken = default) =>
        Task.FromResult(CheckExecutableExists(game));

    /// <summary>
    /// File.Exists also returns false for a null path, a directory or an unreadable location, so
    /// each of those yields the Launch.ExecutableNotFound failure.
    /// </summary>
    private static Result CheckExecutableExists(InstalledGame game) =>
        File.Exists(game.ExecutablePath)
            ? Result.Success()
            : Result.Failure(new Error(
                "Launch.ExecutableNotFound",
                $"فایل بازی دیگر در مسیر {game.ExecutablePath} پیدا نشد."));
}
