/*
 * Turns a small HTML subset into a WPF FlowDocument. Build splits the input into <p> elements,
 * BuildParagraph walks each one's bold, coloured-bold and line-break tokens in order, and every
 * piece of text passes through Decode before becoming a Run. Paragraphs that end up with no
 * inlines are left out.
 */
using System.Net;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Documents;
using System.Windows.Media;

namespace GalteNo.UI.Utilities;

public static partial class HtmlToFlowDocumentBuilder
{
    public static FlowDocument Build(string html)
    {
        // Application.Current must exist. Missing or wrongly typed resources fall back to the
        // system message font and white.
        var document = new FlowDocument
        {
            FontFamily = Application.Current.TryFindResource("VazirmatnFontFamily") as FontFamily
                         ?? SystemFonts.MessageFontFamily,
            FontSize = 14,
            Foreground = Application.Current.TryFindResource("TextPrimaryBrush") as Brush ?? Brushes.White,
            PagePadding = new Thickness(0)
        };
        if (string.IsNullOrWhiteSpace(html)) { return document; }

        var paragraphs = ParagraphRegex().Matches(html);
        // Input without any <p> element becomes one paragraph. When <p> elements do match, text
        // outside them is dropped.
        if (paragraphs.Count == 0)
        {
            var single = BuildParagraph(html);
            if (single.Inlines.Count > 0) { document.Blocks.Add(single); }
            return document;
        }

        foreach (Match match in paragraphs)
        {
            var paragraph = BuildParagraph(match.Groups[1].Value);
            if (paragraph.Inlines.Count > 0) { document.Blocks.Add(paragraph); }
        }
        return document;
    }

    private static Paragraph BuildParagraph(string innerHtml)
    {
        var paragraph = new Paragraph { Margin = new Thickness(0, 0, 0, 8), LineHeight = 22 };
        // cursor is the end of the last consumed token, so the gap before each token is plain
        // text. For "a<br>b", the token sits at index 1, giving "a", then a LineBreak, then cursor
        // 5 and the tail "b".
        var cursor = 0;

        foreach (Match token in TokenRegex().Matches(innerHtml))
        {
            if (token.Index > cursor) { AddPlainText(paragraph, innerHtml[cursor..token.Index]); }

            if (token.Value.StartsWith("<br", StringComparison.OrdinalIgnoreCase))
            {
                paragraph.Inlines.Add(new LineBreak());
            }
            else if (token.Groups["coloredtext"].Success)
            {
                // The coloured alternative comes first in TokenRegex, so a <strong> with an rgb
                // colour in its style takes this branch and not the plain bold one.
                AddBold(paragraph, token.Groups["coloredtext"].Value, token.Groups["r"].Value, token.Groups["g"].Value, token.Groups["b"].Value);
            }
            else if (token.Groups["boldtext"].Success)
            {
                AddBold(paragraph, token.Groups["boldtext"].Value, null, null, null);
            }

            cursor = token.Index + token.Length;
        }

        if (cursor < innerHtml.Length) { AddPlainText(paragraph, innerHtml[cursor..]); }

        return paragraph;
    }

    private static void AddBold(Paragraph paragraph, string innerHtml, string? r, string? g, string? b)
    {
        var text = Decode(innerHtml);
        // Only the first inline is left-trimmed, so a paragraph never opens with a space while
        // spaces between runs survive.
        if (paragraph.Inlines.Count == 0) { text = text.TrimStart(); }
        if (string.IsNullOrEmpty(text)) { return; }

        var bold = new Bold(new Run(text));
        // A component above 255 fails byte.TryParse. For example, rgb(300,0,0) stays bold in the
        // inherited colour.
        if (r is not null && g is not null && b is not null
            && byte.TryParse(r, out var red) && byte.TryParse(g, out var green) && byte.TryParse(b, out var blue))
        {
            bold.Foreground = new SolidColorBrush(Color.FromRgb(red, green, blue));
        }
        paragraph.Inlines.Add(bold);
    }

    private static void AddPlainText(Paragraph paragraph, string html)
    {
        var text = Decode(html);
        if (paragraph.Inlines.Count == 0) { text = text.TrimStart(); }
        if (!string.IsNullOrEmpty(text)) { paragraph.Inlines.Add(new Run(text)); }
    }

    /// <summary>Strip any tag that didn't match a known shape above before decoding entities.</summary>
    private static string Decode(string html)
    {
        // Tags are removed before entities are decoded, so an encoded "&lt;b&gt;" ends up as
        // literal text and is not stripped.
        var withoutTags = StrayTagRegex().Replace(html, string.Empty);
        var decoded = WebUtility.HtmlDecode(withoutTags);
        return WhitespaceRegex().Replace(decoded, " ");
    }

    [GeneratedRegex("<p[^>]*>(.*?)</p>", RegexOptions.Singleline | RegexOptions.IgnoreCase)]
    private static partial Regex ParagraphRegex();

    /// <summary>
    /// The content of either &lt;strong&gt; form stops at the first closing &lt;/strong&gt;.
    /// </summary>
    [GeneratedRegex(@"<strong[^>]*style\s*=\s*[""'][^""']*?color:\s*rgb\((?<r>\d{1,3})\s*,\s*(?<g>\d{1,3})\s*,\s*(?<b>\d{1,3})\)[^""']*[""'][^>]*>(?<coloredtext>.*?)</strong>|<strong[^>]*>(?<boldtext>.*?)</strong>|<br\s*/?>", RegexOptions.Singleline | RegexOptions.IgnoreCase)]
    private static partial Regex TokenRegex();

    [GeneratedRegex("<[^>]+>")]
    private static partial Regex StrayTagRegex();

    [GeneratedRegex(@"\s+")]
    private static partial Regex WhitespaceRegex();
}
