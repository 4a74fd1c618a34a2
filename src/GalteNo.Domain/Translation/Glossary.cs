using System.Text.RegularExpressions;

namespace GalteNo.Domain.Translation;

/// <summary>
/// One named term and the rendering to use for it.
/// </summary>
public sealed record GlossaryEntry(
    string Term,
    string Translation,
    GlossaryKind Kind,
    bool UserEdited,
    int Uses,
    DateTime UpdatedUtc,
    bool Reviewed = true)
{
    /// <summary>The folded form of <see cref="Term"/> — how a term is matched without regard to case or spacing.</summary>
    public string Key => GlossaryText.Key(Term);
}

/// <summary>
/// Writing a term the way it will be kept. The folded <see cref="GlossaryEntry.Key"/> is what a term is matched
/// by; <see cref="Clean"/> is what is written down — the same words, without the incidental whitespace a model or
/// a selection carries.
/// </summary>
public static class GlossaryText
{
    /// <summary>
    /// Shared by Key and Clean, so a cleaned term and its key always agree on where the word gaps
    /// fall.
    /// </summary>
    private static readonly Regex Ws = new(@"\s+", RegexOptions.Compiled);

    /// <summary>The folded form — case is not significant, internal runs of whitespace count as one gap.</summary>
    public static string Key(string term) => Ws.Replace(term.Trim(), " ").ToLowerInvariant();

    /// <summary>
    /// Same as Key but keeps case: "  Palace  of\tJustice " becomes "Palace of Justice".
    /// </summary>
    public static string Clean(string term) => Ws.Replace(term.Trim(), " ");
}
