namespace GalteNo.Domain.Translation;

/// <summary>
/// A user-supplied font file tracked by the font library. It lives inside GalteNo's app
/// data folder, detached from any source package (CBZ/KCC): the library's source of truth is
/// the managed copy on disk plus library.json, and DisplayPlan stores only the font family id.
/// </summary>
public sealed record ImportedFont(
    string Id,
    string DisplayName,
    string FamilyName,
    string FileName,
    long SizeBytes,
    DateTime ImportedAtUtc,
    bool HasPersianGlyphs);

/// <summary>
/// DisplayPlan.FontFamilyId values. User imports are tracked in the font library and carry this
/// prefix in front of the library entry id; any other value names a bundled family.
/// </summary>
public static class FontFamilyIds
{
    private const string ImportedPrefix = "imported:";

    /// <summary>
    /// The id is appended as given, so an empty id yields the bare prefix, which TryGetImportedId
    /// rejects.
    /// </summary>
    public static string ForImported(string importedFontId) => ImportedPrefix + importedFontId;

    public static bool TryGetImportedId(string? fontFamilyId, out string importedFontId)
    {
        // Ordinal match, so culture settings never change which values count as imports; a bare
        // prefix with no id after it is treated as not imported.
        if (fontFamilyId is not null
            && fontFamilyId.StartsWith(ImportedPrefix, StringComparison.Ordinal)
            && fontFamilyId.Length > ImportedPrefix.Length)
        {
            importedFontId = fontFamilyId[ImportedPrefix.Length..];
            return true;
        }

        // Callers must check the return value; on false the out value is empty, never null.
        importedFontId = string.Empty;
        return false;
    }
}
