using System.Net;
using System.Text.RegularExpressions;

namespace GalteNo.Common;

/// <summary>Plain text from the site's HTML, such as a game's description.</summary>
public static partial class PlainText
{
    /// <summary>
    /// The text of an HTML fragment: tags become spaces, entities are decoded, runs of whitespace
    /// fold to one space.
    /// </summary>
    public static string FromHtml(string? html)
    {
        if (string.IsNullOrWhiteSpace(html))
            return string.Empty;
        var decoded = WebUtility.HtmlDecode(TagRegex().Replace(html, " "));
        return WhitespaceRegex().Replace(decoded, " ").Trim();
    }

    [GeneratedRegex("<[^>]+>")]
    private static partial Regex TagRegex();

    [GeneratedRegex(@"\s+")]
    private static partial Regex WhitespaceRegex();
}
