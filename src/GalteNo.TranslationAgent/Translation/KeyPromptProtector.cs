using System.Text.RegularExpressions;

namespace GalteNo.TranslationAgent.Translation;

/// <summary>
/// Removes keyboard hints before translation and restores them afterwards.
/// </summary>
/// <remarks>
/// A hint such as <c>(A)</c> or <c>[Enter]</c> tells the player which key to press, and a
/// translator may change it. A language model can be told not to translate them, but a prompt
/// only lowers the odds; this makes the same guarantee in plain code.
/// </remarks>
public static partial class KeyPromptProtector
{
    // One to eight characters without whitespace or brackets, inside round, square or angled
    // brackets.
    [GeneratedRegex(@"[\(\[<][^\s\(\)\[\]<>]{1,8}[\)\]>]", RegexOptions.CultureInvariant)]
    private static partial Regex PromptPattern();

    /// <summary>
    /// Replaces each keyboard hint with a placeholder the engine passes through unchanged.
    /// </summary>
    /// <param name="text">The untranslated line.</param>
    /// <param name="prompts">
    /// The hints that were removed, in order of appearance, to hand back to
    /// <see cref="Restore"/>. Empty when the line had none.
    /// </param>
    /// <returns>The line with placeholders in place of the hints.</returns>
    public static string Protect(string text, out IReadOnlyList<string> prompts)
    {
        ArgumentNullException.ThrowIfNull(text);

        var found = new List<string>();
        // Placeholders use the hint's position: "Press (A) then [B]" becomes "Press {0} then {1}".
        // A line that already contains literal "{0}" is not escaped.
        var protectedText = PromptPattern().Replace(text, match =>
        {
            found.Add(match.Value);
            // The quadruple braces in the interpolated string produce a literal brace around the
            // index.
            return $"{{{found.Count - 1}}}";
        });

        prompts = found;
        return protectedText;
    }

    /// <summary>
    /// Puts the hints back into a translated line.
    /// </summary>
    /// <remarks>
    /// Each placeholder <c>{n}</c> is replaced with the n-th hint. A placeholder that the engine
    /// dropped leaves that hint out; one that the engine altered stays as the engine wrote it.
    /// </remarks>
    public static string Restore(string translated, IReadOnlyList<string> prompts)
    {
        ArgumentNullException.ThrowIfNull(translated);
        ArgumentNullException.ThrowIfNull(prompts);

        // No hints means no placeholders were added, so the text is returned as is, and any braces
        // the engine wrote stay intact.
        if (prompts.Count == 0)
        {
            return translated;
        }

        var restored = translated;
        // Each index is replaced everywhere it appears, so a placeholder the engine duplicated
        // gets the hint in every spot. Replacing in ascending order is safe because "{1}" is not a
        // substring of "{10}".
        for (var i = 0; i < prompts.Count; i++)
        {
            restored = restored.Replace($"{{{i}}}", prompts[i], StringComparison.Ordinal);
        }

        return restored;
    }
}
