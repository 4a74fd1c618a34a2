/*
 * Keeps the list of download folders, which comes from three sources: the primary path in the app
 * settings, a built-in folder, and user-added extras stored as a JSON string array in a key-value
 * store. GetAsync merges these sources into one deduplicated list and describes each entry by
 * whether it exists, its disk space and how many download tasks lie inside it. AddAsync,
 * RemoveAsync and SetPrimaryAsync each call GetAsync first and check the request against that
 * merged list before they write anything. Paths are passed through LibraryPathLogic.Normalize and
 * then compared with ordinal case-insensitive equality, so paths that differ only in letter case
 * count as the same folder.
 */
using GalteNo.Common.Results;
using GalteNo.Domain.Settings;
using GalteNo.Installation;
using GalteNo.Storage;
using System.Text.Json;

namespace GalteNo.AppServices;

/// <summary>
/// Stores the extra download folders as one JSON array under <see cref="Key"/>.
/// The primary folder remains <c>AppSettings.DownloadFolder</c>.
/// </summary>
internal sealed class DownloadFoldersService : IDownloadFoldersService
{
    /// <summary>
    /// Changing this key would leave previously stored extras unread, because ReadExtrasAsync
    /// treats a missing value as an empty list.
    /// </summary>
    internal const string Key = "downloads.folders.v1";

    private readonly IKeyValueRepository _store;
    private readonly ISettingsService _settings;
    private readonly IDownloadTaskRepository _tasks;
    private readonly IDiskSpaceService _disk;

    public DownloadFoldersService(
        IKeyValueRepository store,
        ISettingsService settings,
        IDownloadTaskRepository tasks,
        IDiskSpaceService disk)
    {
        _store = store;
        _settings = settings;
        _tasks = tasks;
        _disk = disk;
    }

    public async Task<IReadOnlyList<DownloadFolderInfo>> GetAsync(
        CancellationToken cancellationToken = default)
    {
        var settings = await _settings.GetAsync(cancellationToken).ConfigureAwait(false);
        var extras = await ReadExtrasAsync(cancellationToken).ConfigureAwait(false);
        var tasks = await _tasks.GetAllAsync(cancellationToken).ConfigureAwait(false);

        var primary = LibraryPathLogic.Normalize(settings.DownloadFolder);
        var builtIn = LibraryPathLogic.Normalize(LorvedexAppsLayout.DownloadsFolder);

        // The list always carries the built-in folder, even for a config that
        // never had the extras key. Dedupe: if the user set the built-in folder
        // as primary, it must not appear twice.
        var paths = new List<string> { primary };
        // The primary comes first, then the built-in folder, then the extras in stored order, and
        // the first occurrence of a path wins. Example: with primary C:\A, built-in C:\B and
        // extras [c:\a, D:\X], the result is [C:\A, C:\B, D:\X].
        foreach (var path in extras.Prepend(builtIn))
        {
            if (!paths.Any(o => o.Equals(path, StringComparison.OrdinalIgnoreCase)))
                paths.Add(path);
        }

        // Both flags are checked on their own, so when the primary is the built-in folder that
        // single entry carries both flags.
        return paths
            .Select(path => Describe(path,
                path.Equals(primary, StringComparison.OrdinalIgnoreCase),
                path.Equals(builtIn, StringComparison.OrdinalIgnoreCase),
                tasks))
            .ToList();
    }

    public async Task<Result> AddAsync(string path, CancellationToken cancellationToken = default)
    {
        if (string.IsNullOrWhiteSpace(path))
            return Fail("Folder.Empty", "مسیر پوشه را وارد کنید.");

        string full;
        try
        {
            full = LibraryPathLogic.Normalize(path);
        }
        catch (Exception ex) when (ex is ArgumentException or NotSupportedException or PathTooLongException)
        {
            return Fail("Folder.InvalidPath", "این مسیر معتبر نیست.");
        }

        var existing = await GetAsync(cancellationToken).ConfigureAwait(false);
        // Every listed folder, primary and built-in included, is tested against the new path with
        // LibraryPathLogic.Overlap. Any match rejects the path before anything is created or
        // stored.
        if (existing.Any(f => LibraryPathLogic.Overlap(f.Path, full)))
        {
            return Fail(
                "Folder.Overlap",
                "این پوشه با یکی از پوشه\u200Cهای دانلود یکی است یا درونش (یا بیرونش) قرار دارد.");
        }

        // Create it now so a bad path is reported here, not at first download.
        try
        {
            // CreateDirectory does not fail when the folder already exists, so an existing folder
            // passes this step.
            Directory.CreateDirectory(full);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or NotSupportedException)
        {
            return Fail("Folder.CannotCreate", "این پوشه ساخته نشد: " + ex.Message);
        }

        // The extras are read again instead of reusing the list from GetAsync. That list also
        // holds the primary and built-in entries, which must not be saved as extras.
        var extras = await ReadExtrasAsync(cancellationToken).ConfigureAwait(false);
        await WriteExtrasAsync(extras.Append(full).ToList(), cancellationToken).ConfigureAwait(false);
        return Result.Success();
    }

    public async Task<Result> RemoveAsync(string path, CancellationToken cancellationToken = default)
    {
        var full = LibraryPathLogic.Normalize(path);
        var folders = await GetAsync(cancellationToken).ConfigureAwait(false);
        var folder = folders.FirstOrDefault(f => f.Path.Equals(full, StringComparison.OrdinalIgnoreCase));

        // The checks run in a fixed order: not listed, built-in, primary, then has downloads. The
        // first one that matches decides which error is returned.
        if (folder is null)
            return Fail("Folder.NotListed", "این پوشه در فهرست نیست.");
        if (folder.IsBuiltIn)
            return Fail("Folder.BuiltIn", "پوشه\u200Cی دانلودِ سکانس جزو خود برنامه است و حذف نمی\u200Cشود.");
        if (folder.IsPrimary)
            return Fail("Folder.Primary", "پوشه\u200Cی پیش\u200Cفرض را نمی\u200Cتوان حذف کرد؛ ابتدا پوشه\u200Cی دیگری را پیش\u200Cفرض کنید.");
        // DownloadCount comes from Describe, which counts the tasks whose destination lies inside
        // this folder.
        if (folder.DownloadCount > 0)
        {
            return Fail(
                "Folder.HasDownloads",
                $"{folder.DownloadCount} فایل دانلودشده در این پوشه ثبت است؛ تا وقتی هست از فهرست حذف نمی\u200Cشود.");
        }

        var extras = await ReadExtrasAsync(cancellationToken).ConfigureAwait(false);
        // The filter drops every case-insensitive match, so duplicate copies of the path in the
        // stored value are removed as well.
        var next = extras.Where(e => !e.Equals(full, StringComparison.OrdinalIgnoreCase)).ToList();
        await WriteExtrasAsync(next, cancellationToken).ConfigureAwait(false);
        return Result.Success();
    }

    public async Task<Result> SetPrimaryAsync(string path, CancellationToken cancellationToken = default)
    {
        var full = LibraryPathLogic.Normalize(path);
        var folders = await GetAsync(cancellationToken).ConfigureAwait(false);
        if (!folders.Any(f => f.Path.Equals(full, StringComparison.OrdinalIgnoreCase)))
            return Fail("Folder.NotListed", "این پوشه در فهرست نیست.");

        var settings = await _settings.GetAsync(cancellationToken).ConfigureAwait(false);
        // When the path is already the primary, nothing is written.
        if (LibraryPathLogic.Normalize(settings.DownloadFolder).Equals(full, StringComparison.OrdinalIgnoreCase))
            return Result.Success();

        // Keep the old primary as an extra so it stays listed.
        var oldPrimary = LibraryPathLogic.Normalize(settings.DownloadFolder);
        var extras = await ReadExtrasAsync(cancellationToken).ConfigureAwait(false);
        // The old primary is kept as an extra unless it is the built-in folder, which GetAsync
        // always lists anyway, or is already stored. Extras are written before the settings are
        // saved, so the old primary stays listed even if the save below fails.
        if (!oldPrimary.Equals(LibraryPathLogic.Normalize(LorvedexAppsLayout.DownloadsFolder), StringComparison.OrdinalIgnoreCase)
            && !extras.Any(e => e.Equals(oldPrimary, StringComparison.OrdinalIgnoreCase)))
        {
            extras.Add(oldPrimary);
            await WriteExtrasAsync(extras, cancellationToken).ConfigureAwait(false);
        }

        return await _settings
            .SaveAsync(settings with { DownloadFolder = full }, cancellationToken)
            .ConfigureAwait(false);
    }

    private static Result Fail(string code, string message)
        => Result.Failure(new Error(code, message));

    private async Task<List<string>> ReadExtrasAsync(CancellationToken cancellationToken)
    {
        var raw = await _store.GetAsync(Key, cancellationToken).ConfigureAwait(false);
        if (string.IsNullOrWhiteSpace(raw))
            return [];

        try
        {
            // A stored JSON null gives an empty list. Each entry is normalized on read so it
            // compares equal to normalized input.
            var list = JsonSerializer.Deserialize<List<string>>(raw) ?? [];
            return list.Select(LibraryPathLogic.Normalize).ToList();
        }
        catch (Exception ex) when (ex is JsonException or ArgumentException or NotSupportedException)
        {
            // A corrupt value must not take the download page down with it.
            return [];
        }
    }

    private Task WriteExtrasAsync(List<string> extras, CancellationToken cancellationToken)
    {
        // The list is serialized exactly as given, so callers must normalize it and keep it free
        // of duplicates.
        var raw = JsonSerializer.Serialize(extras);
        return _store.SetAsync(Key, raw, cancellationToken);
    }

    private DownloadFolderInfo Describe(
        string path,
        bool primary,
        bool builtIn,
        IReadOnlyList<GalteNo.Domain.Downloads.DownloadTaskInfo> tasks)
    {
        var exists = Directory.Exists(path);
        long free = 0;
        long total = 0;

        // An unreachable folder (for example an absent removable drive) still
        // shows up; the UI conveys it through Exists being false.
        if (exists)
        {
            try
            {
                // The free space is taken in megabytes and turned into bytes. Example: 2.5 gives
                // 2.5 × 1024 × 1024 = 2,621,440 bytes.
                free = (long)(_disk.GetFreeSpaceMb(path) * 1024d * 1024d);
                // The total size is read from the drive that holds the path. A path with no root
                // leaves the total at 0.
                var root = Path.GetPathRoot(path);
                if (!string.IsNullOrEmpty(root))
                    total = new DriveInfo(root).TotalSize;
            }
            catch (Exception ex) when (ex is IOException or ArgumentException or UnauthorizedAccessException)
            {
                // Space reporting is best-effort; zeros are an honest "unknown".
            }
        }

        // A task counts toward this folder when LibraryPathLogic.IsInside places its
        // DestinationDirectory under the path.
        var count = tasks.Count(
            t => LibraryPathLogic.IsInside(path, t.DestinationDirectory));

        return new DownloadFolderInfo(path, primary, builtIn, exists, free, total, count);
    }
}
