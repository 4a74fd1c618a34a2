using System.Globalization;
using System.Windows.Media;
using System.IO;

namespace GalteNo.UI.Services;

/// <summary>One installable font file, as much as the shell can say about it without guessing.</summary>
public sealed record InspectedFont(string FamilyName, string DisplayName, bool HasPersianGlyphs);

/// <summary>
/// Reads a font file's own name and whether it carries the writing the app is for. NEITHER NAME IS
/// ENOUGH: the file name need not match the family inside it,
/// and a Latin-only file under a perfectly good name would install and then never be used.
/// </summary>
/// <remarks>
/// The family name is the one the FILE announces, read with WPF's own GlyphTypeface.
/// A font without the Persian letters is still returned; the result only reports it.
/// </remarks>
public static class FontFileInspector
{
	// Alef and the four letters Persian adds to the Arabic alphabet: a face missing any of
	// them shows boxes for Persian text.
	private static readonly int[] RequiredCodePoints = [0x0627, 0x067E, 0x0686, 0x0698, 0x06AF];

	public static InspectedFont? Inspect(string path)
	{
		try
		{
			// A relative path would make the Uri constructor throw, so the path is made absolute
			// first.
			var glyphs = new GlyphTypeface(new Uri(Path.GetFullPath(path)));
			// Localised family names are tried first, with the Win32 names as a fallback.
			var family = Pick(glyphs.FamilyNames) ?? Pick(glyphs.Win32FamilyNames);
			if (string.IsNullOrWhiteSpace(family)) return null;

			// Every one of the five code points must be in the character map. One missing letter
			// is enough to report no Persian.
			var hasPersian = RequiredCodePoints.All(glyphs.CharacterToGlyphMap.ContainsKey);
			// The family name serves as the display name too.
			return new(family, family, hasPersian);
		}
		catch (Exception ex) when (ex is IOException or FileFormatException or UriFormatException
			or ArgumentException or NotSupportedException or UnauthorizedAccessException)
		{
			// Not a font at all, or one that cannot be read.
			return null;
		}
	}

	/// <summary>The English name when the file offers one, otherwise the first name it carries.</summary>
	private static string? Pick(IDictionary<CultureInfo, string> names)
	{
		// An empty table yields null, so the caller can try the next source.
		if (names.Count == 0) return null;
		foreach (var (culture, value) in names)
			if (culture.TwoLetterISOLanguageName.Equals("en", StringComparison.OrdinalIgnoreCase))
				return value;
		// "First" follows the dictionary's enumeration order.
		return names.Values.First();
	}
}
