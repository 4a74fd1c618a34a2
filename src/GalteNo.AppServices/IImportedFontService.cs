using GalteNo.Common.Results;
using GalteNo.Domain.Translation;

namespace GalteNo.AppServices;

/// <summary>
/// Custom translation overlay fonts: the user copies own .ttf/.otf files into the
/// language folder, the manifest tracks each file's identity and Persian coverage, and
/// <see cref="ResolveAsync"/> hands the bytes to the overlay renderer.
/// </summary>
public interface IImportedFontService
{
    /// <summary>Folder to open in the file manager so the user can drop font files in.</summary>
    string FontsFolder { get; }

    /// <summary>
    /// Every font recorded in the manifest, imported or found in the fonts folder.
    /// </summary>
    Task<IReadOnlyList<ImportedFont>> GetAllAsync(CancellationToken cancellationToken = default);

    /// <summary>Copies a user-picked file in; duplicates (same path or same name) are rejected.</summary>
    Task<Result<ImportedFont>> ImportAsync(
        string sourcePath,
        string displayName,
        string familyName,
        bool hasPersianGlyphs,
        CancellationToken cancellationToken = default);

    /// <summary>Removes the manifest entry and the stored file.</summary>
    Task<Result> RemoveAsync(string id, CancellationToken cancellationToken = default);

    /// <summary>
    /// Bytes + identity for a font pick. Null means fall back to the bundled faces: the
    /// id is a bundled one, or the file is missing/unmapped.
    /// </summary>
    Task<TranslationOverlayFont?> ResolveAsync(
        string? fontFamilyId, TranslationFontWeight weight, CancellationToken cancellationToken = default);
}
