using System.Windows.Media;

namespace GalteNo.TranslationAgent.Overlay;

/// <summary>
/// Loads the overlay font the player imported, from its file.
/// </summary>
internal static class OverlayFontLoader
{
    /// <summary>
    /// The family from the font file, or null when the file is missing or holds no such family;
    /// a family installed on the system by that name is used when no file is given.
    /// </summary>
    public static FontFamily? TryLoad(string? filePath, string familyName)
    {
        if (string.IsNullOrWhiteSpace(familyName))
        {
            return null;
        }

        if (string.IsNullOrWhiteSpace(filePath))
        {
            return Fonts.SystemFontFamilies.FirstOrDefault(f => string.Equals(f.Source, familyName, StringComparison.OrdinalIgnoreCase));
        }

        if (!File.Exists(filePath))
        {
            return null;
        }

        // A folder URI with the family after '#' is how WPF reads a font from a file.
        var folder = new Uri(Path.GetDirectoryName(Path.GetFullPath(filePath))! + Path.DirectorySeparatorChar);
        var family = new FontFamily(folder, "./#" + familyName);
        return family.FamilyNames.Count > 0 || Fonts.GetFontFamilies(folder).Any() ? family : null;
    }
}
