/*
 * Builds and edits the Library-tab folder list. The primary folder comes from settings and the
 * extras come from a JSON list kept in the config repository. The built-in common folder is always
 * listed as well. GetAsync merges these three sources without duplicates, ignoring case, and
 * describes each folder with its drive space and a count of the non-external installed games
 * inside it. AddAsync, RemoveAsync and SetPrimaryAsync each check the request against that view or
 * the stored lists, then rewrite the extras JSON as a whole. Paths are normalized before every
 * comparison, so stored and incoming spellings of the same folder match.
 */
using System.Runtime.Versioning;
using Microsoft.Extensions.Logging;
using GalteNo.Common.Results;
using GalteNo.Domain.Installation;
using GalteNo.Domain.Settings;
using GalteNo.Installation;
using GalteNo.Storage;

namespace GalteNo.AppServices;

/// <summary>
/// One folder on the Library-tab list, enough for the UI to draw a row and decide which
/// buttons make sense, without knowing about sizes or drive letters.
/// </summary>
public sealed record LibraryFolderInfo(
    string Path,
    bool IsPrimary,
    bool Exists,
    long FreeBytes,
    long TotalBytes,
    int GameCount,
    bool IsBuiltIn = false);

/// <summary>
/// Maintains the user's library folders. The settings still hold the primary one; the
/// extras live in <c>AppConfig</c>.
/// </summary>
[SupportedOSPlatform("windows")]
internal sealed class LibraryFoldersService : ILibraryFoldersService
{
    private readonly IAppConfigRepository _config;
    private readonly ISettingsService _settings;
    private readonly IInstalledGameRepository _games;
    private readonly IDiskSpaceService _disk;

    public LibraryFoldersService(IAppConfigRepository config, ISettingsService settings,
        IInstalledGameRepository games, IDiskSpaceService disk)
    {
        _config = config;
        _settings = settings;
        _games = games;
        _disk = disk;
    }

    public async Task<IReadOnlyList<LibraryFolderInfo>> GetAsync(CancellationToken cancellationToken = default)
    {
        var settings = await _settings.GetAsync(cancellationToken).ConfigureAwait(false);
        var extras = await ReadExtrasAsync(cancellationToken).ConfigureAwait(false);

        // External games do not count towards any library folder.
        var installed = (await _games.GetAllAsync(cancellationToken).ConfigureAwait(false))
            .Where(g => !g.IsExternal).ToList();

        // PrimaryOf falls back to the download folder when no install folder is set, so there is
        // always a primary entry.
        var primary = LibraryPathLogic.Normalize(PrimaryOf(settings));
        var builtIn = LibraryPathLogic.Normalize(LorvedexAppsLayout.CommonFolder);

        // The primary first, then the built-in folder, then the rest in the order the user
        // added them.
        var paths = new List<(string Path, bool Primary)> { (primary, true) };
        // Prepending puts the built-in folder straight after the primary. Entries that are already
        // listed are skipped, so with primary C:\Games and extras [D:\Lib, c:\games] the result is
        // C:\Games, the built-in folder, then D:\Lib.
        foreach (var path in extras.Prepend(builtIn))
        {
            if (paths.Any(a => a.Path.Equals(path, StringComparison.OrdinalIgnoreCase))) continue;
            paths.Add((path, false));
        }

        // Describe cannot tell which folder is the built-in one, so the flag is set afterwards. If
        // the primary is the built-in folder, that single row carries both flags.
        return paths.Select(f => Describe(f.Path, f.Primary, installed) with
        {
            IsBuiltIn = f.Path.Equals(builtIn, StringComparison.OrdinalIgnoreCase),
        }).ToList();
    }

    public async Task<Result> AddAsync(string? path, CancellationToken cancellationToken = default)
    {
        if (string.IsNullOrWhiteSpace(path))
            return Fail("Library.Empty", "مسیر پوشه را وارد کنید.");

        string normalized;
        // Normalizing malformed input can throw, and each of the caught exception types is
        // reported as an invalid path.
        try { normalized = LibraryPathLogic.Normalize(path); }
        catch (Exception ex) when (ex is ArgumentException or NotSupportedException or PathTooLongException)
        {
            return Fail("Library.InvalidPath", "این مسیر معتبر نیست.");
        }

        // A new folder that overlaps an existing library folder is refused.
        var existing = await GetAsync(cancellationToken).ConfigureAwait(false);
        // The check runs against the merged view, so re-adding any listed folder, the primary
        // included, fails here too.
        if (existing.Any(f => LibraryPathLogic.Overlap(f.Path, normalized)))
            return Fail("Library.Overlap", "این پوشه با یکی از پوشه‌های کتابخانه یکی است یا درونش (یا بیرونش) قرار دارد.");

        // The directory is created before it is saved, so a folder that cannot be created never
        // enters the list. A folder that already exists is not an error.
        try { Directory.CreateDirectory(normalized); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or NotSupportedException)
        {
            return Fail("Library.CannotCreate", "این پوشه ساخته نشد: " + ex.Message);
        }

        // The extras are read again rather than taken from the merged view, because that view also
        // holds the primary and built-in entries, which do not belong in the stored list.
        var extras = await ReadExtrasAsync(cancellationToken).ConfigureAwait(false);
        var updated = extras.Append(normalized).ToList();
        await _config.SetLibraryFoldersJsonAsync(
            new LibraryFolders { Extra = updated }.ToJson(), cancellationToken).ConfigureAwait(false);
        return Result.Success();
    }

    public async Task<Result> RemoveAsync(string path, CancellationToken cancellationToken = default)
    {
        var normalized = LibraryPathLogic.Normalize(path);
        var all = await GetAsync(cancellationToken).ConfigureAwait(false);
        var folder = all.FirstOrDefault(f => f.Path.Equals(normalized, StringComparison.OrdinalIgnoreCase));
        if (folder is null)
            return Fail("Library.NotListed", "این پوشه در فهرست نیست.");
        // The built-in check runs before the primary check, so a built-in folder that is also the
        // primary reports Library.BuiltIn.
        if (folder.IsBuiltIn)
            return Fail("Library.BuiltIn", "پوشه‌ی نصبِ سکانس جزو خود برنامه است و حذف نمی‌شود.");
        if (folder.IsPrimary)
            return Fail("Library.Primary", "پوشه‌ی اصلی را نمی‌توان حذف کرد؛ ابتدا پوشه‌ی دیگری را اصلی کنید.");
        if (folder.GameCount > 0)
            return Fail("Library.HasGames",
                $"{folder.GameCount} بازی در این پوشه نصب است؛ تا وقتی هست از فهرست حذف نمی‌شود.");

        var extras = await ReadExtrasAsync(cancellationToken).ConfigureAwait(false);
        // Filtering drops every case-insensitive match, not just the first one.
        var updated = extras.Where(e => !e.Equals(normalized, StringComparison.OrdinalIgnoreCase)).ToList();
        await _config.SetLibraryFoldersJsonAsync(
            new LibraryFolders { Extra = updated }.ToJson(), cancellationToken).ConfigureAwait(false);
        return Result.Success();
    }

    public async Task<Result> SetPrimaryAsync(string path, CancellationToken cancellationToken = default)
    {
        var normalized = LibraryPathLogic.Normalize(path);
        var settings = await _settings.GetAsync(cancellationToken).ConfigureAwait(false);
        var oldPrimary = LibraryPathLogic.Normalize(PrimaryOf(settings));
        // Choosing the current primary changes nothing and succeeds.
        if (normalized.Equals(oldPrimary, StringComparison.OrdinalIgnoreCase))
            return Result.Success();

        var extras = await ReadExtrasAsync(cancellationToken).ConfigureAwait(false);
        var isExtra = extras.Any(e => e.Equals(normalized, StringComparison.OrdinalIgnoreCase));

        // The built-in folder is not in the extras list, but may still become the primary.
        var isBuiltIn = normalized.Equals(
            LibraryPathLogic.Normalize(LorvedexAppsLayout.CommonFolder), StringComparison.OrdinalIgnoreCase);

        if (!isExtra && !isBuiltIn)
            return Fail("Library.NotListed", "این پوشه در فهرست نیست.");

        // The settings are saved before the extras. If that save fails, the method returns without
        // touching the extras list.
        var result = await _settings.SaveAsync(settings with { InstallFolder = normalized }, cancellationToken)
            .ConfigureAwait(false);
        if (result.IsFailure) return result;

        // The two folders swap places. With primary C:\A and extras [D:\B], choosing D:\B leaves
        // D:\B as the primary and [C:\A] as the extras, so the old primary stays listed.
        var updatedExtras = extras.Where(e => !e.Equals(normalized, StringComparison.OrdinalIgnoreCase)).ToList();
        updatedExtras.Add(oldPrimary);
        await _config.SetLibraryFoldersJsonAsync(
            new LibraryFolders { Extra = updatedExtras }.ToJson(), cancellationToken).ConfigureAwait(false);
        return Result.Success();
    }

    private static string PrimaryOf(GalteNo.Domain.Settings.AppSettings settings) =>
        settings.InstallFolder ?? settings.DownloadFolder;

    private static Result Fail(string code, string message) => Result.Failure(new Error(code, message));

    private async Task<List<string>> ReadExtrasAsync(CancellationToken cancellationToken)
    {
        var json = await _config.GetLibraryFoldersJsonAsync(cancellationToken).ConfigureAwait(false);
        // Stored entries are normalized on read, so they compare equal to normalized input
        // whatever form they were saved in.
        return LibraryFolders.Parse(json).Extra.Select(LibraryPathLogic.Normalize).ToList();
    }

    private LibraryFolderInfo Describe(string path, bool primary, IReadOnlyList<InstalledGame> installed)
    {
        var exists = Directory.Exists(path);
        var free = 0L;
        var total = 0L;
        if (exists)
        {
            try
            {
                // Megabytes are turned into bytes, so 1.5 MB gives 1,572,864. The total comes from
                // the drive that holds the path's root.
                free = (long)(_disk.GetFreeSpaceMb(path) * 1024.0 * 1024.0);
                total = new DriveInfo(Path.GetPathRoot(path)!).TotalSize;
            }
            catch (Exception ex) when (ex is IOException or ArgumentException or UnauthorizedAccessException)
            {
                // One unreadable drive must not cost the whole list its rendering.
            }
        }

        // A game counts toward this folder when its install path lies inside it. RemoveAsync
        // relies on this count to refuse folders that still hold games.
        var games = installed.Count(g => LibraryPathLogic.IsInside(path, g.InstallPath));
        return new LibraryFolderInfo(path, primary, exists, free, total, games);
    }
}
