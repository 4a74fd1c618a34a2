/*
 * Moves an installed game's folder to another library. CheckAsync holds the preconditions, and
 * MoveAsync reuses it, so the same rules guard both a plain check and the real move. The copy
 * streams every file through one shared buffer and reports progress as it goes. Only a copy in
 * which every file has its full length leads to the record update and the removal of the source
 * folder.
 */
using GalteNo.Common.Results;
using GalteNo.Installation;
using GalteNo.Storage;
using Microsoft.Extensions.Logging;

namespace GalteNo.AppServices;

/// <summary>
/// Copy first, verify, then switch the record and delete the old folder, so a failure at any step
/// leaves a game that still starts from where it was.
/// </summary>
internal sealed class GameMoveService(
    IInstalledGameRepository installed,
    IPlaySessionService playSessions,
    IGameUninstallRunner uninstallers,
    IDiskSpaceService disks,
    ILogger<GameMoveService> logger) : IGameMoveService
{
    /// <summary>
    /// The copy buffer holds 1 &lt;&lt; 20 = 1,048,576 bytes; it is allocated once per move and
    /// reused for every file.
    /// </summary>
    private const int ChunkBytes = 1 << 20;

    /// <summary>
    /// With a null destination only the game-level rules run (installed, not running, folder
    /// present, no registered installer), so a caller can ask whether the game can be moved at all
    /// before a library is picked.
    /// </summary>
    public async Task<Result> CheckAsync(int contentId, string? destinationLibrary, CancellationToken cancellationToken = default)
    {
        var game = await installed.GetByContentIdAsync(contentId, cancellationToken).ConfigureAwait(false);
        if (game is null)
            return Fail("Move.NotInstalled", "این بازی نصب نشده است.");
        if (playSessions.GetRunningContentIds().Contains(contentId))
            return Fail("Move.Running", "بازی در حال اجراست؛ اول آن را ببندید.");
        if (!Directory.Exists(game.InstallPath))
            return Fail("Move.FolderMissing", "پوشه‌ی نصب این بازی پیدا نشد.");
        // A game its own installer registered would leave its uninstall entry and registry keys
        // pointing at the old folder.
        if (OperatingSystem.IsWindows() && uninstallers.HasRegisteredUninstaller(game.InstallPath))
            return Fail("Move.HasInstaller", "بازی‌هایی که با نصب‌کننده‌ی خودشان نصب شده‌اند منتقل نمی‌شوند.");
        if (destinationLibrary is null)
            return Result.Success();

        var destination = LibraryPathLogic.Destination(game.InstallPath, destinationLibrary);
        // Overlapping paths are refused, since the copy would read from and write into the same
        // tree.
        if (LibraryPathLogic.Overlap(game.InstallPath, destination))
            return Fail("Move.SameFolder", "بازی همین حالا در این پوشه است.");
        // An existing but empty destination folder passes; only a folder that already has entries
        // is refused, so another folder's files are not mixed with the game's.
        if (Directory.Exists(destination) && Directory.EnumerateFileSystemEntries(destination).Any())
            return Fail("Move.DestinationExists", "در پوشه‌ی مقصد پوشه‌ای با همین نام هست.");
        // Space is compared in megabytes: a 3,221,225,472-byte folder needs 3072 MB free. The size
        // is found by walking the whole folder again on each check.
        var neededMb = SizeOf(game.InstallPath) / 1024d / 1024d;
        return disks.GetFreeSpaceMb(destinationLibrary) < neededMb
            ? Fail("Move.NoSpace", "فضای خالی پوشه‌ی مقصد کافی نیست.")
            : Result.Success();
    }

    public async Task<Result<MoveOutcome>> MoveAsync(
        int contentId, string destinationLibrary, IProgress<MoveProgress> progress, CancellationToken cancellationToken)
    {
        var check = await CheckAsync(contentId, destinationLibrary, cancellationToken).ConfigureAwait(false);
        if (check.IsFailure)
            return Result.Failure<MoveOutcome>(check.Error);

        // The check above has just found this record, hence the null-forgiving operator.
        var game = (await installed.GetByContentIdAsync(contentId, cancellationToken).ConfigureAwait(false))!;
        var source = LibraryPathLogic.Normalize(game.InstallPath);
        var destination = LibraryPathLogic.Destination(source, destinationLibrary);
        // Files are listed once, before copying; their summed length is the progress total, so
        // files that appear during the copy are neither copied nor counted.
        var files = Directory.EnumerateFiles(source, "*", SearchOption.AllDirectories).Select(f => new FileInfo(f)).ToList();
        var total = files.Sum(f => f.Length);
        long copied = 0;
        try
        {
            var buffer = new byte[ChunkBytes];
            foreach (var file in files)
            {
                // Each file keeps its path relative to the source under the destination, and its
                // parent folder is created before the file is written.
                var target = Path.Combine(destination, Path.GetRelativePath(source, file.FullName));
                Directory.CreateDirectory(Path.GetDirectoryName(target)!);
                await using (var input = file.OpenRead())
                await using (var output = File.Create(target))
                {
                    int read;
                    while ((read = await input.ReadAsync(buffer, cancellationToken).ConfigureAwait(false)) > 0)
                    {
                        await output.WriteAsync(buffer.AsMemory(0, read), cancellationToken).ConfigureAwait(false);
                        copied += read;
                        // Progress is reported after every chunk, so the caller's handler runs up
                        // to once per megabyte copied.
                        progress.Report(new MoveProgress(copied, total));
                    }
                }

                // Only the length is compared; a shorter target counts as an IO failure and goes
                // through the cleanup below.
                if (new FileInfo(target).Length != file.Length)
                    throw new IOException("فایل ناقص کپی شد: " + file.FullName);
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or OperationCanceledException)
        {
            // The half-made copy goes; the game keeps running from its old folder.
            SafeDirectoryDeleter.TryDeleteRecursive(destination, logger);
            // Cancellation still removes the partial copy, but it then propagates as an exception
            // rather than a failure result.
            if (ex is OperationCanceledException) throw;
            logger.LogWarning(ex, "Moving content {ContentId} to {Destination} failed", contentId, destination);
            return Result.Failure<MoveOutcome>(new Error("Move.CopyFailed", "کپی فایل‌ها کامل نشد: " + ex.Message));
        }

        // The record switch ignores cancellation, so a finished copy is not left with the record
        // still pointing at the old folder. Paths that Rewrite returns null for keep their old
        // value, and an empty working directory stays empty.
        await installed.UpsertAsync(game with
        {
            InstallPath = destination,
            ExecutablePath = LibraryPathLogic.Rewrite(game.ExecutablePath, source, destination) ?? game.ExecutablePath,
            WorkingDirectory = string.IsNullOrEmpty(game.WorkingDirectory)
                ? game.WorkingDirectory
                : LibraryPathLogic.Rewrite(game.WorkingDirectory, source, destination) ?? game.WorkingDirectory,
        }, CancellationToken.None).ConfigureAwait(false);

        // A failed delete of the old folder does not fail the move; the outcome's flag tells the
        // caller whether the folder went.
        var removed = SafeDirectoryDeleter.TryDeleteRecursive(source, logger);
        return Result.Success(new MoveOutcome(destination, removed));
    }

    /// <summary>
    /// Sums the length of every file under the folder, recursively.
    /// </summary>
    private static long SizeOf(string folder) =>
        Directory.EnumerateFiles(folder, "*", SearchOption.AllDirectories).Sum(f => new FileInfo(f).Length);

    private static Result Fail(string code, string message) => Result.Failure(new Error(code, message));
}
