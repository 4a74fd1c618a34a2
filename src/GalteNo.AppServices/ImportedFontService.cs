/*
 * Manages font files kept as flat names in FontsFolder, with their metadata held in
 * IImportedFontRepository. GetAllAsync returns the repository list and, on its first call per
 * instance, deletes orphaned font files. RemoveAsync deletes the repository entry first and then
 * the file. ResolveAsync maps a font family id to a local file path and family name, or to the
 * Vazirmatn fallback.
 */
using Microsoft.Extensions.Logging;

using GalteNo.Common.Results;
using GalteNo.Domain.Translation;
using GalteNo.Storage;

namespace GalteNo.AppServices;

internal sealed partial class ImportedFontService(IImportedFontRepository repository,
    ILogger<ImportedFontService> logger,
    string? fontsFolder = null) : IImportedFontService
{
    /// <summary>
    /// That is 25 × 1024 × 1024 = 26,214,400 bytes.
    /// </summary>
    private const long MaxFontBytes = 25L * 1024 * 1024;

    /// <summary>
    /// Stored in lowercase; SweepOrphans lowercases the file extension before comparing with this
    /// list.
    /// </summary>
    private static readonly string[] AllowedExtensions = [".ttf", ".otf"];

    private readonly IImportedFontRepository _repository = repository;
    private readonly ILogger<ImportedFontService> _logger = logger;
    /// <summary>
    /// Stays 0 until the first GetAllAsync; Interlocked.Exchange lets exactly one call per instance
    /// see 0 and run the sweep, even when calls overlap.
    /// </summary>
    private int _swept;

    /// <summary>
    /// A folder passed to the constructor replaces the default folder under LocalApplicationData.
    /// </summary>
    public string FontsFolder { get; } = fontsFolder
        ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "GalteNo", "Fonts");

    public async Task<IReadOnlyList<ImportedFont>> GetAllAsync(CancellationToken cancellationToken = default)
    {
        IReadOnlyList<ImportedFont> all = await _repository.GetAllAsync(cancellationToken).ConfigureAwait(false);
        if (Interlocked.Exchange(ref _swept, 1) == 0)
        {
            // Best-effort clean-up of font files whose repository entry is gone. Only files named by a
            // 32-char hex stem with a font extension are touched, so other files in the folder stay.
            SweepOrphans(all);
        }

        return all;
    }

    private void SweepOrphans(IReadOnlyList<ImportedFont> known)
    {
        if (!Directory.Exists(FontsFolder))
        {
            return;
        }

        // File names are compared ignoring case, so "ABC.ttf" on disk counts as known when the
        // repository stores "abc.ttf".
        HashSet<string> known_ = known.Select(f => f.FileName).ToHashSet(StringComparer.OrdinalIgnoreCase);
        foreach (string path in Directory.EnumerateFiles(FontsFolder))
        {
            string name = Path.GetFileName(path);
            string stem = Path.GetFileNameWithoutExtension(name);
            bool isOurFile = stem.Length == Guid.NewGuid().ToString("N").Length
                && stem.All(Uri.IsHexDigit)
                && AllowedExtensions.Contains(Path.GetExtension(name).ToLowerInvariant());
            // For example, an untracked "<32 hex>.otf" is deleted, while "readme.txt" or
            // "MyFont.ttf" is left alone.
            if (isOurFile && !known_.Contains(name))
            {
                TryDelete(path);
            }
        }
    }

    /// <summary>
    /// An unknown id still returns success. Because the entry is removed before the file, a failed
    /// delete leaves a file that SweepOrphans can remove on a later first GetAllAsync.
    /// </summary>
    public async Task<Result> RemoveAsync(string id, CancellationToken cancellationToken = default)
    {
        ImportedFont? font = await _repository.GetAsync(id, cancellationToken).ConfigureAwait(false);
        if (font is null)
        {
            return Result.Success();
        }

        await _repository.RemoveAsync(id, cancellationToken).ConfigureAwait(false);
        // Path.GetFileName drops directory parts, so "sub\a.ttf" becomes "a.ttf", fails the
        // equality and is not deleted.
        if (Path.GetFileName(font.FileName) == font.FileName)
        {
            // Only a flat file name stored in the fonts folder is deleted
            TryDelete(Path.Combine(FontsFolder, font.FileName));
        }

        return Result.Success();
    }

    /// <summary>
    /// Only the Bold flag of the weight is carried into the result. An id that is not imported, a
    /// missing entry, a name that is not flat or a missing file all give the fallback.
    /// </summary>
    public async Task<TranslationOverlayFont> ResolveAsync(string fontFamilyId, TranslationFontWeight weight,
        CancellationToken cancellationToken = default)
    {
        bool isBoldRequest = weight == TranslationFontWeight.Bold;
        TranslationOverlayFont fallback = new(null, "Vazirmatn", isBoldRequest);
        if (!FontFamilyIds.TryGetImportedId(fontFamilyId, out string? importedId))
        {
            return fallback;
        }

        ImportedFont? font = await _repository.GetAsync(importedId, cancellationToken).ConfigureAwait(false);
        if (font is null || Path.GetFileName(font.FileName) != font.FileName)
        {
            // Only flat file names in the fonts folder are resolved
            return fallback;
        }

        string localPath = Path.Combine(FontsFolder, font.FileName);
        // The file is checked at resolve time, so a file deleted after import falls back instead
        // of returning a dead path.
        return File.Exists(localPath)
            ? new TranslationOverlayFont(localPath, font.FamilyName, isBoldRequest)
            : fallback;
    }

    /// <summary>
    /// Compares the first four bytes with the standard sfnt tags: 00 01 00 00 and "true" for
    /// TrueType, "OTTO" for OpenType with CFF outlines, and "ttcf" for a font collection. A read of
    /// fewer than four bytes gives false.
    /// </summary>
    private static async Task<bool> LooksLikeFontAsync(string path, CancellationToken cancellationToken)
    {
        byte[] header = new byte[4];
        await using FileStream stream = new(path, FileMode.Open, FileAccess.Read, FileShare.Read, 4, true);
        if (await stream.ReadAsync(header, cancellationToken).ConfigureAwait(false) < 4)
        {
            return false;
        }

        return (header[0] == 0 && header[1] == 1 && header[2] == 0 && header[3] == 0)
            || (header[0] == 't' && header[1] == 'r' && header[2] == 'u' && header[3] == 'e')
            || (header[0] == 'O' && header[1] == 'T' && header[2] == 'T' && header[3] == 'O')
            || (header[0] == 't' && header[1] == 't' && header[2] == 'c' && header[3] == 'f');
    }

    /// <summary>
    /// A missing file is a no-op, and IO or access errors are logged rather than thrown, so callers
    /// such as RemoveAsync still succeed.
    /// </summary>
    private void TryDelete(string path)
    {
        try
        {
            if (File.Exists(path))
            {
                File.Delete(path);
            }
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            _logger.LogWarning(exception, "Could not delete {Path}", path);
        }
    }
}
