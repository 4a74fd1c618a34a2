namespace GalteNo.TranslationAgent.Translation;

/// <summary>
/// Converts language codes between the two conventions that meet in this system.
/// </summary>
/// <remarks>
/// The OCR engine names languages after their Tesseract data files, and those names are not two
/// letters: English is <c>eng</c>, Persian is <c>fas</c>, and simplified Chinese is
/// <c>chi_sim</c>. The translation APIs this agent talks to want ISO 639-1, with a region only
/// where the variants genuinely differ, so the mapping lives here rather than at each call site.
/// </remarks>
public static class LanguageCodes
{
    // OCR language code to the two-letter code of the same language.
    // Keyed case-insensitively because callers may hand over either casing.
    private static readonly Dictionary<string, string> ToTwoLetter = new(StringComparer.OrdinalIgnoreCase)
    {
        ["eng"] = "en",
        ["fas"] = "fa",
        ["per"] = "fa",
        ["ara"] = "ar",
        ["deu"] = "de",
        ["ger"] = "de",
        ["fra"] = "fr",
        ["fre"] = "fr",
        ["spa"] = "es",
        ["ita"] = "it",
        ["rus"] = "ru",
        ["jpn"] = "ja",
        ["kor"] = "ko",
        ["chi_sim"] = "zh-CN",
        ["chi_tra"] = "zh-TW",
        ["tur"] = "tr",
        ["por"] = "pt",
        ["nld"] = "nl",
    };

    /// <summary>
    /// Returns the two-letter code for a Tesseract language, or the input unchanged when it is
    /// already in that form.
    /// </summary>
    /// <remarks>
    /// An empty code means <c>auto</c>. An unrecognised code longer than two letters without a
    /// hyphen is taken to be ISO 639-3 and shortened to its first two letters, which is right for
    /// many languages and wrong for some (Czech is <c>ces</c> but <c>cs</c>). Those should be
    /// added to the table rather than relied on.
    /// </remarks>
    public static string ToApiCode(string tessdataCode)
    {
        // Null, empty or blank input all mean automatic detection.
        if (string.IsNullOrWhiteSpace(tessdataCode))
        {
            return "auto";
        }

        var code = tessdataCode.Trim();
        if (string.Equals(code, "auto", StringComparison.OrdinalIgnoreCase))
        {
            return "auto";
        }

        // The table is checked before the length fallback, so aliases like "per" and "ger" and the
        // region codes for Chinese come out right.
        if (ToTwoLetter.TryGetValue(code, out var mapped))
        {
            return mapped;
        }

        // A code containing a hyphen is left whole because it already carries a region, such as
        // "zh-CN". A code of two letters or fewer passes through unchanged.
        if (code.Length > 2 && !code.Contains('-', StringComparison.Ordinal))
        {
            // "ces" becomes "ce" here, not "cs", which is why such codes belong in the table.
            return code[..2];
        }

        return code;
    }
}
