/*
 * Reduces HTML to plain text: tags become spaces so words stay apart, entities are decoded,
 * whitespace runs collapse, and the ends are trimmed. Null or blank input gives an empty string.
 */
using System.Net;
using System.Text.RegularExpressions;

namespace GalteNo.UI.Utilities;

public static partial class HtmlUtils
{
    public static string StripTags(string? html)
    {
        if (string.IsNullOrWhiteSpace(html)) { return string.Empty; }
        var withoutTags = TagRegex().Replace(html, " ");
        var decoded = WebUtility.HtmlDecode(withoutTags);
        return WhitespaceRegex().Replace(decoded, " ").Trim();
    }

    [GeneratedRegex("<[^>]+>")]
    private static partial Regex TagRegex();

    [GeneratedRegex(@"\s+")]
    private static partial Regex WhitespaceRegex();
}
