/*
 * Turns a small subset of HTML into a WPF FlowDocument styled from application resources. Build
 * splits the input into p elements, or treats all of it as one paragraph when there are none.
 * BuildParagraph walks the strong, colored strong and br tokens in order and emits plain runs for
 * the text between them. Every other tag is stripped, entities are decoded and whitespace
 * collapses to single spaces. Paragraphs left with no inlines are dropped.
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
        // Falls back to the system message font and white text when these resources cannot be
        // found.
        var document = new FlowDocument
        {
            FontFamily = Application.Current.TryFindResource("VazirmatnFontFamily") as FontFamily
                       ?? SystemFonts.MessageFontFamily,
            FontSize = 14,
            Foreground = Application.Current.TryFindResource("TextPrimaryBrush") as Brush ?? Brushes.White,
            PagePadding = new Thickness(0),
        };

        if (string.IsNullOrWhiteSpace(html))
        {
            return document;
        }

        // Once at least one p element exists, text outside every p is ignored; for example,
        // "intro<p>body</p>" yields only "body".
        var paragraphs = ParagraphRegex().Matches(html);
        if (paragraphs.Count == 0)
        {
            var single = BuildParagraph(html);
            if (single.Inlines.Count > 0)
            {
                document.Blocks.Add(single);
            }

            return document;
        }

        foreach (Match paragraphMatch in paragraphs)
        {
            // Group 1 is the inner HTML, matched lazily, so each paragraph ends at its first
            // closing p tag.
            var paragraph = BuildParagraph(paragraphMatch.Groups[1].Value);
            if (paragraph.Inlines.Count > 0)
            {
                document.Blocks.Add(paragraph);
            }
        }

        return document;
    }

    private static Paragraph BuildParagraph(string innerHtml)
    {
        var paragraph = new Paragraph { Margin = new Thickness(0, 0, 0, 8), LineHeight = 22 };
        // cursor marks the end of the last consumed token; the text between it and the next match
        // becomes a plain run.
        var cursor = 0;

        foreach (Match match in TokenRegex().Matches(innerHtml))
        {
            if (match.Index > cursor)
            {
                AddPlainText(paragraph, innerHtml[cursor..match.Index]);
            }

            // A br token captures no text, so it is recognized by its prefix before the strong
            // groups are checked.
            if (match.Value.StartsWith("<br", StringComparison.OrdinalIgnoreCase))
            {
                paragraph.Inlines.Add(new LineBreak());
            }
            else if (match.Groups["coloredtext"].Success)
            {
                // The colored alternative is tried first in the regex; for example, style="color:
                // rgb(255, 0, 0)" gives red bold text. Any other strong falls to the plain bold
                // alternative.
                AddBold(paragraph, match.Groups["coloredtext"].Value,
                    match.Groups["r"].Value, match.Groups["g"].Value, match.Groups["b"].Value);
            }
            else if (match.Groups["boldtext"].Success)
            {
                AddBold(paragraph, match.Groups["boldtext"].Value, null, null, null);
            }

            cursor = match.Index + match.Length;
        }

        if (cursor < innerHtml.Length)
        {
            AddPlainText(paragraph, innerHtml[cursor..]);
        }

        return paragraph;
    }

    private static void AddBold(Paragraph paragraph, string innerHtml, string? r, string? g, string? b)
    {
        // Leading whitespace is trimmed only for the paragraph's first inline, so spaces between
        // earlier runs survive.
        var text = paragraph.Inlines.Count == 0 ? Decode(innerHtml).TrimStart() : Decode(innerHtml);
        if (string.IsNullOrEmpty(text))
        {
            return;
        }

        var bold = new Bold(new Run(text));
        // A component above 255 fails byte.TryParse, so rgb(300, 0, 0) leaves the bold text in the
        // document's default color.
        if (r is not null && g is not null && b is not null &&
            byte.TryParse(r, out var red) && byte.TryParse(g, out var green) && byte.TryParse(b, out var blue))
        {
            bold.Foreground = new SolidColorBrush(Color.FromRgb(red, green, blue));
        }

        paragraph.Inlines.Add(bold);
    }

    private static void AddPlainText(Paragraph paragraph, string html)
    {
        var text = paragraph.Inlines.Count == 0 ? Decode(html).TrimStart() : Decode(html);
        if (!string.IsNullOrEmpty(text))
        {
            paragraph.Inlines.Add(new Run(text));
        }
    }

    /// <summary>
    /// Tags are stripped before decoding, so an encoded &amp;lt;b&amp;gt; survives as literal text,
    /// and tags nested inside strong, such as em, disappear. Whitespace is collapsed after
    /// decoding.
    /// </summary>
    private static string Decode(string html) =>
        WhitespaceRegex().Replace(WebUtility.HtmlDecode(StrayTagRegex().Replace(html, string.Empty)), " ");

    [GeneratedRegex(@"<p[^>]*>(.*?)</p>", RegexOptions.IgnoreCase | RegexOptions.Singleline)]
    private static partial Regex ParagraphRegex();

    /// <summary>
    /// Three alternatives in priority order: strong with an rgb color inside a quoted style, any
    /// other strong, and br with an optional slash. Matches are lazy, so a strong ends at its first
    /// closing tag.
    /// </summary>
    [GeneratedRegex(@"<strong[^>]*style\s*=\s*[""'][^""']*?color:\s*rgb\((?<r>\d{1,3})\s*,\s*(?<g>\d{1,3})\s*,\s*(?<b>\d{1,3})\)[^""']*[""'][^>]*>(?<coloredtext>.*?)</strong>|<strong[^>]*>(?<boldtext>.*?)</strong>|<br\s*/?>",
        RegexOptions.IgnoreCase | RegexOptions.Singleline)]
    private static partial Regex TokenRegex();

    [GeneratedRegex(@"<[^>]+>")]
    private static partial Regex StrayTagRegex();

    [GeneratedRegex(@"\s+")]
    private static partial Regex WhitespaceRegex();
}
