namespace GalteNo.Domain.Translation;

/// <summary>
/// The font the overlay preview needs: the managed copy's path plus the family name and bold
/// flag.
/// </summary>
public sealed record TranslationOverlayFont(string FilePath, string FamilyName, bool Bold);
