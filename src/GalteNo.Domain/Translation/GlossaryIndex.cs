using System.Text.RegularExpressions;

namespace GalteNo.Domain.Translation;

/// <summary>Find glossary terms in a piece of text. Terms that contain an upper-case letter
/// are matched exactly (case-sensitive); the rest match any case. Both kinds match whole
/// terms only, each through one alternation regex.</summary>
public sealed class GlossaryIndex
{
    /// <summary>
    /// Counting the underscore as a word character keeps a match from starting right after an
    /// underscore.
    /// </summary>
    private const string Before = @"(?<![\p{L}\p{N}_])";
    private const string After = @"(?![\p{L}\p{N}_])";

    private readonly Regex? _exactPattern;
    private readonly Regex? _loosePattern;
    private readonly Dictionary<string, GlossaryEntry> _byKey = new();
    private readonly Dictionary<string, GlossaryEntry> _exact = new(StringComparer.Ordinal);
    private readonly Dictionary<string, GlossaryEntry> _loose = new(StringComparer.OrdinalIgnoreCase);
    public GlossaryIndex(IEnumerable<GlossaryEntry> entries)
    {
        ArgumentNullException.ThrowIfNull(entries);
        foreach (var entry in entries)
        {
            if (!string.IsNullOrWhiteSpace(entry.Term) && !string.IsNullOrWhiteSpace(entry.Translation))
            {
                // Later entries with the same key replace earlier ones, so the last one wins.
                _byKey[entry.Key] = entry;
            }
        }
        foreach (var entry in _byKey.Values)
        {
            var cleaned = GlossaryText.Clean(entry.Term);
            // A single upper-case letter anywhere in the term puts the whole term in the
            // case-sensitive set.
            if (cleaned.Any(char.IsUpper))
            {
                // Cleaned forms that collide overwrite each other, and the last entry stays as the
                // match for that text.
                _exact[cleaned] = entry;    // case-sensitive terms
            }
            else
            {
                _loose[cleaned] = entry;
            }
        }
        _exactPattern = Build(_exact.Keys, RegexOptions.CultureInvariant);
        _loosePattern = Build(_loose.Keys, RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
    }

    /// <summary>How many entries the index holds.</summary>
    public int Count => _byKey.Count;

    /// <summary>The entries the index holds, one per normalised key.</summary>
    public IEnumerable<GlossaryEntry> Entries => _byKey.Values;

    public static GlossaryIndex Empty { get; } = new(Array.Empty<GlossaryEntry>());

    /// <summary>The entry stored under the same normalised key as <paramref name="term"/>.</summary>
    public bool TryGet(string term, out GlossaryEntry entry) => _byKey.TryGetValue(GlossaryText.Key(term), out entry!);

    /// <summary>Every term in <paramref name="text"/> that has a translation, by
    /// position, leftmost longest first; overlapping shorter hits are dropped.</summary>
    public IReadOnlyList<GlossaryMatch> Find(string text)
    {
        if (string.IsNullOrEmpty(text) || _byKey.Count == 0)
        {
            return Array.Empty<GlossaryMatch>();
        }
        var found = new List<GlossaryMatch>();
        if (_exactPattern is not null)
        {
            foreach (Match hit in _exactPattern.Matches(text))
            {
                // The lookup checks the regex hit against the dictionary; a loose hit in different
                // case still resolves because _loose ignores case.
                if (_exact.TryGetValue(hit.Value, out var entry))
                {
                    found.Add(new GlossaryMatch(hit.Index, hit.Length, entry));
                }
            }
        }
        if (_loosePattern is not null)
        {
            foreach (Match hit in _loosePattern.Matches(text))
            {
                if (_loose.TryGetValue(hit.Value, out var entry))
                {
                    found.Add(new GlossaryMatch(hit.Index, hit.Length, entry));
                }
            }
        }
        var kept = new List<GlossaryMatch>();
        var claimedUntil = 0;
        // Ordering by position and then length makes the longest hit win when two start at the
        // same index. Any hit starting before claimedUntil overlaps a kept one and is dropped.
        foreach (var match in found.OrderBy(m => m.Index).ThenByDescending(m => m.Length))
        {
            if (match.Index >= claimedUntil)
            {
                kept.Add(match);
                claimedUntil = match.Index + match.Length;
            }
        }
        return kept;
    }

    /// <summary>A regex matching any of <paramref name="terms"/> as whole ones only —
    /// none means the caller shouldn't bother. Longest first, so ロロナ inside ロロナアトリエ
    /// doesn't win on position.</summary>
    private static Regex? Build(IEnumerable<string> terms, RegexOptions options)
    {
        var alternatives = terms
            .OrderByDescending(t => t.Length)
            .Select(Regex.Escape)
            .ToList();
        // Each call can throw RegexMatchTimeoutException from Matches once the 250 ms limit
        // passes; Find does not catch it.
        return alternatives.Count == 0
            ? null
            : new Regex(Before + "(?:" + string.Join('|', alternatives) + ")" + After, options,
                TimeSpan.FromMilliseconds(250));   // one Japanese line against thousands of terms
    }
}
