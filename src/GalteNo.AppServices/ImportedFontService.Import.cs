/*
 * Imports a player's font file into the launcher's fonts folder and records it in the font
 * repository. ImportAsync runs its checks from cheapest to costliest (extension, existence, size,
 * content sniff, duplicate name); the first one that fails returns a coded failure built by
 * Refuse. Only once every check passes does it copy the file and then add the record, so a refused
 * import leaves both the folder and the repository unchanged.
 */
using Microsoft.Extensions.Logging;
using GalteNo.Common.Results;
using GalteNo.Domain.Translation;

namespace GalteNo.AppServices;

internal sealed partial class ImportedFontService
{
    /// <summary>
    /// Checks the file is a font of at most <see cref="MaxFontBytes"/>, refuses a second font of the
    /// same name, then copies it into the fonts folder under a fresh id and records it.
    /// </summary>
    public async Task<Result<ImportedFont>> ImportAsync(string sourcePath, string displayName, string familyName,
        bool hasPersianGlyphs, CancellationToken cancellationToken = default)
    {
        var source = new FileInfo(sourcePath);
        // The extension is lowercased, so "Font.TTF" passes the allowed-type check as ".ttf" and
        // is also stored under that lowercased extension.
        var extension = source.Extension.ToLowerInvariant();
        // The extension is checked before existence, so a missing file with the wrong extension
        // reports an unsupported type rather than not found.
        if (!AllowedExtensions.Contains(extension))
            return Refuse("Font.UnsupportedType", "فقط فایل‌های ttf و otf پذیرفته می‌شوند.");
        if (!source.Exists)
            return Refuse("Font.NotFound", "فایل فونت پیدا نشد.");
        if (source.Length > MaxFontBytes)
            return Refuse("Font.TooLarge", "فایل فونت بزرگ‌تر از ۲۵ مگابایت است.");
        if (!await LooksLikeFontAsync(source.FullName, cancellationToken).ConfigureAwait(false))
            return Refuse("Font.NotAFont", "این فایل فونت معتبری نیست.");

        var known = await _repository.GetAllAsync(cancellationToken).ConfigureAwait(false);
        // A name clash on either the display name or the family name counts, compared trimmed and
        // case-insensitively: " vazir" matches a stored "Vazir".
        if (known.Any(f => string.Equals(f.DisplayName, displayName.Trim(), StringComparison.OrdinalIgnoreCase)
                           || string.Equals(f.FamilyName, familyName.Trim(), StringComparison.OrdinalIgnoreCase)))
            return Refuse("Font.Duplicate", "فونتی با همین نام قبلاً اضافه شده است.");

        // The "N" format gives 32 hex digits without hyphens, so the stored file name never
        // depends on the source file's name.
        var id = Guid.NewGuid().ToString("N");
        var font = new ImportedFont(id, displayName.Trim(), familyName.Trim(), id + extension, source.Length,
            DateTime.UtcNow, hasPersianGlyphs);
        Directory.CreateDirectory(FontsFolder);
        var target = Path.Combine(FontsFolder, font.FileName);
        // The copy comes before the record is added, so a record is only written once its file
        // exists in the fonts folder.
        await using (var input = source.OpenRead())
        await using (var output = File.Create(target))
            await input.CopyToAsync(output, cancellationToken).ConfigureAwait(false);

        await _repository.AddAsync(font, cancellationToken).ConfigureAwait(false);
        _logger.LogInformation("Imported font {Family} as {File}", font.FamilyName, font.FileName);
        return Result.Success(font);
    }

    /// <summary>
    /// Wraps a code and a player-facing message into a failed result of the import's type.
    /// </summary>
    private static Result<ImportedFont> Refuse(string code, string message) =>
        Result.Failure<ImportedFont>(new Error(code, message));
}
