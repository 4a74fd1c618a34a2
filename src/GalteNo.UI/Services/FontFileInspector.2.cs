using System.Globalization;
using System.IO;
using System.Windows.Media;

namespace GalteNo.UI.Services;

/// <summary>What a font file actually is, read from its name table and character map rather than its
/// file name.</summary>
public sealed record InspectedFont(string FamilyName, string DisplayName, bool HasPersianGlyphs);

public static class FontFileInspector
{
    /// <summary>U+0627, U+067E, U+0686, U+0698, U+06AF: a font covering all of them is treated as a
    /// Persian face.</summary>
    private static readonly int[] RequiredCodePoints = [0x0627, 0x067E, 0x0686, 0x0698, 0x06AF];

    /// <summary>null when the file is not a readable font at all.</summary>
    public static InspectedFont? Inspect(string path)
    {
        try
        {
            // A full path is needed because the font is loaded by an absolute file URI.
            var typeface = new GlyphTypeface(new Uri(Path.GetFullPath(path)));
            var name = Pick(typeface.FamilyNames) ?? Pick(typeface.Win32FamilyNames);
            if (string.IsNullOrWhiteSpace(name))
            {
                return null;
            }

            var glyphs = typeface.CharacterToGlyphMap;
            // The family name doubles as the display name; all five code points must map for a
            // Persian face.
            return new InspectedFont(name, name, RequiredCodePoints.All(glyphs.ContainsKey));
        }
        catch (Exception exception) when (exception is IOException or FileFormatException or UriFormatException
                                                     or ArgumentException or NotSupportedException
                                                     or UnauthorizedAccessException)
        {
            return null;
        }
    }

    /// <summary>English first, else the first name the file lists.</summary>
    private static string? Pick(IDictionary<CultureInfo, string> names)
    {
        if (names.Count == 0)
        {
            return null;
        }

        foreach (var (culture, name) in names)
        {
            // Matches any English culture, such as en-US or en-GB, by its two-letter code.
            if (culture.TwoLetterISOLanguageName.Equals("en", StringComparison.OrdinalIgnoreCase))
            {
                return name;
            }
        }

        // Dictionary order decides which name wins when no English entry exists.
        return names.Values.First();
    }
}
