using GalteNo.Common.Results;
using GalteNo.Domain.Installation;
using Microsoft.Extensions.Logging;

namespace GalteNo.Installation;

/// <summary>
/// Creates a Desktop / Start Menu shortcut per installed game, each
/// pointing at this same launcher with
/// <c>--launch-game=&lt;contentId&gt;</c>, so the launcher itself does the
/// actual launch work and this service holds no launch logic of its own.
/// </summary>
[System.Runtime.Versioning.SupportedOSPlatform("windows")]
internal sealed class DesktopShortcutService : IDesktopShortcutService
{
    private readonly ILogger<DesktopShortcutService> _logger;

    public DesktopShortcutService(ILogger<DesktopShortcutService> logger)
    {
        _logger = logger;
    }

    public Task<Result> CreateOrUpdateAsync(
        InstalledGame game,
        bool desktop,
        bool startMenu,
        CancellationToken cancellationToken = default)
    {
        // Every shortcut targets the running launcher executable, so without its path nothing can
        // be created.
        string? launcherPath = Environment.ProcessPath;
        if (string.IsNullOrEmpty(launcherPath))
        {
            _logger.LogWarning(
                "Could not determine the launcher's own process path — skipping Desktop shortcut for {ContentTitle}.",
                game.ContentTitle);
            return Task.FromResult(Result.Failure(new Error(
                "Shortcut.LauncherPathUnknown",
                "مسیر اجرایی خودِ لانچر پیدا نشد.")));
        }

        // With both flags false the list stays empty, and the method returns success without
        // creating anything.
        var locations = new List<string>();
        if (desktop)
        {
            locations.Add(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory));
        }

        if (startMenu)
        {
            locations.Add(Environment.GetFolderPath(Environment.SpecialFolder.Programs));
        }

        // Every location is tried even after a failure. Only the last failure is returned, and a
        // success elsewhere does not clear it.
        Result lastError = Result.Success();
        foreach (string folder in locations)
        {
            // Titles that sanitize to the same name share one path, so a later game's shortcut
            // replaces an earlier one's.
            string shortcutPath = Path.Combine(folder, Sanitize(game.ContentTitle) + ".lnk");
            Result result = StartMenuShortcutResolver.CreateShortcut(
                shortcutPath,
                launcherPath,
                $"--launch-game={game.ContentId}",
                Path.GetDirectoryName(launcherPath),
                iconPath: game.ExecutablePath,
                _logger);
            if (result.IsSuccess)
            {
                _logger.LogInformation("Created shortcut for {ContentTitle} at {ShortcutPath}.", game.ContentTitle, shortcutPath);
            }
            else
            {
                lastError = result;
            }
        }

        return Task.FromResult(lastError);
    }

    public int Remove(InstalledGame game)
    {
        // A null process path falls back to the file name "GalteNo.exe" in the ownership check
        // below.
        string? launcherPath = Environment.ProcessPath;
        int removed = 0;
        foreach (string folder in new[]
        {
            Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory),
            Environment.GetFolderPath(Environment.SpecialFolder.Programs),
        })
        {
            string shortcutPath = Path.Combine(folder, Sanitize(game.ContentTitle) + ".lnk");
            if (!File.Exists(shortcutPath))
            {
                continue;
            }

            (string TargetPath, string Arguments)? existing = StartMenuShortcutResolver.TryReadLink(shortcutPath, _logger);
            // An unreadable link is skipped, not deleted. The target is compared by file name
            // only, so a launcher moved to another folder still matches its own shortcuts.
            if (existing is null ||
                !Path.GetFileName(existing.Value.TargetPath).Equals(Path.GetFileName(launcherPath ?? "GalteNo.exe"), StringComparison.OrdinalIgnoreCase) ||
                !existing.Value.Arguments.Contains($"--launch-game={game.ContentId}", StringComparison.Ordinal))
            {
                // Only touches shortcuts this service itself created
                // (launcher's own .exe + this game's own launch flag) —
                // never deletes some unrelated shortcut the user (or
                // anything else) already had at this same name.
                continue;
            }

            try
            {
                File.Delete(shortcutPath);
                removed++;
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                _logger.LogWarning(ex, "Could not remove the shortcut {ShortcutPath} ({ExceptionType}).", shortcutPath, ex.GetType().Name);
            }
        }

        return removed;
    }

    /// <summary>
    /// Replaces each invalid file-name character with '_' and trims, e.g. "Game: Part 2?" becomes
    /// "Game_ Part 2_". A blank result becomes "_". Remove relies on the same mapping to find what
    /// CreateOrUpdateAsync wrote.
    /// </summary>
    private static string Sanitize(string value)
    {
        char[] invalidChars = Path.GetInvalidFileNameChars();
        string cleaned = new(value.Select(c => invalidChars.Contains(c) ? '_' : c).ToArray());
        return string.IsNullOrWhiteSpace(cleaned) ? "_" : cleaned.Trim();
    }
}
