using Microsoft.Extensions.Logging;

namespace GalteNo.Installation;

/// <summary>
/// Removes the Desktop and Start-menu shortcuts a game's installer creates, for the current user
/// and for all users, so the launcher's own shortcut is the one that starts the game.
/// </summary>
internal sealed class InstallerShortcutCleaner : IInstallerShortcutCleaner
{
    private static readonly Environment.SpecialFolder[] Folders =
    [
        Environment.SpecialFolder.DesktopDirectory,
        Environment.SpecialFolder.CommonDesktopDirectory,
        Environment.SpecialFolder.Programs,
        Environment.SpecialFolder.CommonPrograms,
    ];

    private readonly ILogger<InstallerShortcutCleaner> _logger;

    public InstallerShortcutCleaner(ILogger<InstallerShortcutCleaner> logger) => _logger = logger;

    public ShortcutSnapshot Take() => new(new HashSet<string>(CurrentShortcuts(), StringComparer.OrdinalIgnoreCase));

    public int RemoveCreatedSince(ShortcutSnapshot before, string installDirectory)
    {
        var root = Path.GetFullPath(installDirectory).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
        var removed = 0;
        foreach (var link in CurrentShortcuts().Where(link => !before.Paths.Contains(link)))
        {
            var target = StartMenuShortcutResolver.TryResolveTarget(link, _logger);
            if (target is null || !Path.GetFullPath(target).StartsWith(root, StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }

            try
            {
                File.Delete(link);
                removed++;
                _logger.LogInformation("Removed the installer's shortcut {Shortcut} -> {Target}.", link, target);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                _logger.LogWarning(ex, "Could not remove the installer's shortcut {Shortcut} ({ExceptionType}).", link, ex.GetType().Name);
            }
        }

        return removed;
    }

    private static IEnumerable<string> CurrentShortcuts()
    {
        var options = new EnumerationOptions { RecurseSubdirectories = true, IgnoreInaccessible = true, MatchCasing = MatchCasing.CaseInsensitive };
        foreach (var folder in Folders.Select(Environment.GetFolderPath).Where(Directory.Exists).Distinct(StringComparer.OrdinalIgnoreCase))
        {
            foreach (var link in Directory.EnumerateFiles(folder, "*.lnk", options))
            {
                yield return link;
            }
        }
    }
}
