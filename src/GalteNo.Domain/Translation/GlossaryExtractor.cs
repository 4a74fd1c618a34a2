using System.Text.RegularExpressions;

namespace GalteNo.Domain.Translation;

/// <summary>A term mentioned in a span of translated dialogue, with the way it is used.</summary>
public sealed record GlossaryCandidate(string Term, GlossaryKind Kind);

/// <summary>
/// Finds the proper names — and the UI labels — in a stretch of dialogue, so that every later translation calls
/// them the same thing.
/// <para>
/// A name is recognised by its letters: a run of capitalised words, possibly joined by a connector such as
/// <c>of</c>. The one position that is ambiguous is a sentence that opens with a single capitalised word:
/// <c>Grab me a chair</c>. Such a word is taken only when punctuation follows it directly.
/// </para>
/// </summary>
public static partial class GlossaryExtractor
{
    /// <summary>The most terms recognised from a single line or span.</summary>
    public const int MaxPerText = 6;

    /// <summary>
    /// A word starts with a letter and may carry marks, apostrophes and hyphens, so "O’Neil" and
    /// "Jean-Luc" are each one match; digits and punctuation end a word.
    /// </summary>
    [GeneratedRegex(@"[\p{L}][\p{L}\p{M}'’\-]*", RegexOptions.CultureInvariant)]
    private static partial Regex WordPattern();

    // Words that are capitalised only because they start a sentence — or that belong to a stock dialogue opener —
    // and can never be a name or an interface label on their own.
    private static readonly HashSet<string> Stop = new(StringComparer.OrdinalIgnoreCase)
    {
        "a", "an", "the", "i", "i'm", "i'll", "i've", "i'd",
        "you", "he", "she", "it", "we", "they", "my", "your", "his", "her", "its", "our",
        "their", "me", "him", "us", "them", "this", "that", "these", "those", "there", "here",
        "and", "but", "or", "so", "if", "then", "than", "because", "as", "of", "to", "in", "on",
        "at", "by", "for", "with", "from", "into", "about", "after", "before", "over", "under",
        "is", "are", "was", "were", "be", "been", "am", "do", "does", "did", "have", "has", "had",
        "will", "would", "can", "could", "should", "shall", "may", "might", "must", "not", "no",
        "yes", "yeah", "yep", "nope", "oh", "ah", "hey", "hi", "hello", "well", "now", "just",
        "what", "who", "whom", "whose", "where", "when", "why", "how", "which", "all", "any",
        "some", "one", "two", "three", "let", "lets", "let's", "don't", "doesn't", "didn't",
        "can't", "won't", "isn't", "aren't", "wasn't", "weren't", "wouldn't", "couldn't",
        "shouldn't", "haven't", "hasn't", "hadn't", "it's", "that's", "there's", "here's",
        "what's", "who's", "he's", "she's", "we're", "they're", "you're", "you'll", "we'll",
        "they'll", "you've", "we've", "they've", "okay", "ok", "please", "thanks", "thank",
        "sorry", "wait", "look", "come", "go", "get", "take", "give", "tell", "see", "listen",
        "stop", "maybe", "perhaps", "never", "always", "still", "again", "too", "very", "also",
        "even", "ever", "only", "mr", "mrs", "ms", "dr", "sir", "madam",
    };

    // Words that may join the capitalised words of a longer name: "Palace of Justice".
    private static readonly HashSet<string> Connectors = new(StringComparer.OrdinalIgnoreCase)
    {
        "of", "the", "de", "del", "la", "le", "von", "van", "der", "al", "el", "bin", "and", "to", "for", "in", "on",
    };

    /// <summary>
    /// The terms found in a stretch of dialogue. A pattern line — one carrying a placeholder such as <c>{0}</c> —
    /// yields none; a short line that is nothing but a label yields that label as an interface term.
    /// </summary>
    public static IReadOnlyList<GlossaryCandidate> Extract(string? text)
    {
        // Null, empty and whitespace-only input all yield no terms rather than throwing.
        if (string.IsNullOrWhiteSpace(text)) return Array.Empty<GlossaryCandidate>();

        // Collapsing whitespace first lets Names treat any gap other than exactly one space as
        // punctuation between words.
        var line = Regex.Replace(text.Trim(), @"\s+", " ");

        // Over 600 characters the line is never treated as a label; with a placeholder it yields
        // nothing at any length.
        if (line.Length > 600 || line.Contains('{', StringComparison.Ordinal))
        {
            if (line.Contains('{', StringComparison.Ordinal)) return Array.Empty<GlossaryCandidate>();
            return Names(line);
        }

        // A short line that is nothing but a label — a tab, a button, a status — is an interface term, and that is
        // all it can be: it has no sentence around it in which a name could hide.
        var label = AsLabel(line);
        // A label is returned on its own, so no names are searched for in the same line.
        if (label != null) return [new GlossaryCandidate(label, GlossaryKind.Interface)];

        return Names(line);
    }

    private static string? AsLabel(string line)
    {
        // A trailing colon is dropped so "Inventory:" and "Inventory" give the same term.
        var term = line.TrimEnd(':').Trim();
        // Two to 28 characters after the colon is removed; the length bounds apply to that text.
        if (term.Length < 2 || term.Length > 28) return null;
        // Sentence punctuation or a quote means the line is speech, not a label.
        if (term.IndexOfAny(new[] { '.', '!', '?', ',', ';', '"', '“' }) >= 0) return null;

        var words = term.Split(' ');
        if (words.Length > 3) return null;
        if (!term.Any(char.IsLetter)) return null;

        // Every word of a label is capitalised, bar a connector after the first: "Inventory", "Game Over".
        for (var i = 0; i < words.Length; i++)
        {
            var word = words[i];
            // A word with no letters is allowed only if it has a digit ("Level 2"); any other
            // letterless word rejects the label.
            if (word.Length == 0 || !word.Any(char.IsLetter)) { if (word.Any(char.IsDigit)) continue; return null; }
            // A connector is accepted in lower case anywhere but first, so "Game of Life" passes
            // while "of Life" does not.
            if (i > 0 && Connectors.Contains(word)) continue;
            if (!char.IsUpper(word[0])) return null;
        }

        // A single stock word of fewer than four letters ("Yes", "Oh") is not a label.
        if (words.Length == 1 && IsStop(term) && term.Length < 4) return null;
        return term;
    }

    private static IReadOnlyList<GlossaryCandidate> Names(string line)
    {
        var found = new List<GlossaryCandidate>();
        var seen = new HashSet<string>(StringComparer.Ordinal);
        // Materialised so the loop can look ahead and jump its index past a whole run.
        var matches = WordPattern().Matches(line).ToList();

        // Scanning stops once MaxPerText terms are found; the rest of the line is ignored.
        for (var i = 0; i < matches.Count && found.Count < MaxPerText; i++)
        {
            var match = matches[i];
            if (!IsCapitalised(match.Value) || IsStop(match.Value)) continue;

            // A name is a run of capitalised words separated by single spaces; a connector followed by another
            // capital ("Palace of Justice") is part of it.
            var sentenceStart = IsSentenceStart(line, match.Index);
            var last = i;

            // next only advances inside the branches, so every path either moves forward or
            // breaks.
            for (var next = i + 1; next < matches.Count;)
            {
                var gap = line[(matches[next - 1].Index + matches[next - 1].Length)..matches[next].Index];
                // A comma, dash or double space ends the run: "Anna, Ben" gives two names, not
                // one.
                if (gap != " ") break;

                if (IsCapitalised(matches[next].Value) && !IsStop(matches[next].Value))
                {
                    last = next;
                    next++;
                }
                else if (Connectors.Contains(matches[next].Value)
                         && next + 1 < matches.Count
                         && IsCapitalised(matches[next + 1].Value)
                         && !IsStop(matches[next + 1].Value)
                         && line[matches[next].Index + matches[next].Length] == ' ')
                {
                    // The connector and the following capital are taken together; a trailing
                    // connector with no capital after it is never included.
                    last = next + 1;
                    next += 2;
                }
                else break;
            }

            var end = matches[last].Index + matches[last].Length;
            var singleWord = last - i + 1 == 1;

            // A lone capitalised word that opens a sentence is usually just capitalised by English — "Grab me a
            // chair" — and is taken only when punctuation follows it directly.
            var span = line[match.Index..end];
            // Example: "Marcus, come here" keeps "Marcus" because a comma follows it; "Grab me a
            // chair" drops "Grab".
            var stand = StandsAlone(line, end);
            if (sentenceStart && singleWord && !stand)
            {
                continue;
            }

            // The run's words are consumed even if the term is then rejected below, so they are
            // not retried as shorter names.
            i = last;

            var term = Trim(span);
            // Bounds are checked after trimming, so "Al's" shrinks to "Al" and is dropped as too
            // short.
            if (term.Length < 3 || term.Length > 40) continue;
            if (!term.Any(char.IsLetter)) continue;
            if (term.Any(char.IsDigit)) continue;
            // Duplicates are compared by exact text, so "Anna" and "ANNA" would both be kept.
            if (seen.Add(term)) found.Add(new GlossaryCandidate(term, GlossaryKind.Name));
        }

        return found;
    }

    private static string Trim(string term)
    {
        // Edge hyphens, apostrophes and spaces go before the possessive check, so "Anna's'" still
        // loses its "'s".
        term = term.Trim('-', '\'', '’', ' ');
        foreach (var suffix in new[] { "'s", "’s" })
            if (term.EndsWith(suffix, StringComparison.Ordinal))
                term = term[..^suffix.Length];
        return term;
    }

    /// <summary>Whether the word is a stock word, reading a typographic apostrophe as a straight one.</summary>
    private static bool IsStop(string word) => Stop.Contains(word.Replace('’', '\''));

    /// <summary>A capital followed, somewhere in the word, by a lower-case letter.</summary>
    private static bool IsCapitalised(string word)
    {
        // A lone capital such as "I" or "A" is never a name.
        if (word.Length < 2)
            return false;
        if (!char.IsUpper(word[0]))
            return false;
        // Requiring a lower-case letter rejects all-caps words like "OK" or shouting.
        return word.Any(char.IsLower);
    }

    /// <summary>Whether the word opens the line or follows sentence or clause punctuation (or an opening quote).</summary>
    private static bool IsSentenceStart(string line, int index)
    {
        var before = line[..index].TrimEnd();
        if (before.Length == 0)
            return true;
        // Hyphen and dash count too, so a word after "—" is judged like one opening a sentence.
        return before[^1] is '.' or '!' or '?' or '“' or '"' or '(' or '[' or '—' or '-' or ':' or '…';
    }

    /// <summary>Whether an exclamation mark, a question mark, a comma or a colon follows the span directly.</summary>
    private static bool StandsAlone(string line, int end)
    {
        // Only these four characters count; a full stop after a lone opening word does not keep
        // it.
        return end < line.Length && line[end] is '!' or '?' or ',' or ':';
    }
}
