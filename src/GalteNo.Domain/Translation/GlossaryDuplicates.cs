namespace GalteNo.Domain.Translation;

/// <summary>A merge: <paramref name="Keep"/> survives, <paramref name="Others"/> fold
/// into it. Always at least one other — single entries are never reported.</summary>
public sealed record GlossaryDuplicateGroup(
    GlossaryEntry Keep,
    IReadOnlyList<GlossaryEntry> Others);

/// <summary>Groups of entries whose terms <em>look</em> like the same name:
/// <c>Estelle</c> vs <c>Estelle's</c>, the same character spelled one way in one story
/// and another way in the next. Each group is offered as one merge.</summary>
public static class GlossaryDuplicates
{
    /// <summary>Below this normalized length exact match only — one edit on five letters is
    /// already 80% and would merge names that merely share a root.</summary>
    private const int MinLength = 5;

    /// <summary>Similarity ratio (0..1) at or above which two longer terms are grouped.</summary>
    private const double Threshold = 0.8;

    /// <summary>Group the glossary into merge suggestions, biggest group first.
    /// Interface entries are never grouped with story ones.</summary>
    public static IReadOnlyList<GlossaryDuplicateGroup> Find(IEnumerable<GlossaryEntry> entries)
    {
        ArgumentNullException.ThrowIfNull(entries);
        // Entries with a blank term are left out, so they never join or anchor a group.
        var all = entries.Where(e => !string.IsNullOrWhiteSpace(e.Term)).ToList();
        var parent = Enumerable.Range(0, all.Count).ToArray();

        // Union-find over indexes into all; every index starts as its own root.
        int Find(int i)
        {
            while (parent[i] != i)
            {
                parent[i] = parent[parent[i]];   // path halving
                i = parent[i];
            }
            return i;
        }

        for (var a = 0; a < all.Count; a++)
        {
            for (var b = a + 1; b < all.Count; b++)
            {
                if (LookAlike(all[a], all[b]))
                {
                    // Linking roots rather than the pair itself makes grouping transitive: if a
                    // matches b and b matches c, all three share one root.
                    parent[Find(b)] = Find(a);
                }
            }
        }

        // Find(index) is called again here because earlier unions can leave stale parents behind;
        // only the current root identifies the group.
        return all.Select((entry, index) => (entry, root: Find(index)))
            .GroupBy(x => x.root)
            .Where(g => g.Count() > 1)
            .Select(g =>
            {
                var members = g.Select(x => x.entry)
                    .OrderByDescending(e => e.UserEdited)   // player's own first, then most used,
                    .ThenByDescending(e => e.Uses)          // then the shortest (likely the
                    .ThenBy(e => e.Term.Length)             // canonical name: "Estelle")
                    .ToList();
                // Sorting puts the entry to keep at index 0, and every group here has at least two
                // members, so Others is never empty.
                return new GlossaryDuplicateGroup(members[0], members.Skip(1).ToList());
            })
            .OrderByDescending(g => g.Others.Count)
            .ToList();
    }

    private static bool LookAlike(GlossaryEntry a, GlossaryEntry b)
    {
        // Compares whether each side is Interface, not the exact kinds, so two different
        // non-interface kinds can still group.
        if ((a.Kind == GlossaryKind.Interface) != (b.Kind == GlossaryKind.Interface))
        {
            return false;          // a UI label is never the same term as story text
        }
        var left = Flatten(a.Term);
        var right = Flatten(b.Term);
        if (left.Length < MinLength || right.Length < MinLength)
        {
            // Short names merge only on an identical flattened form with different keys; identical
            // keys are the same entry and are not reported.
            return string.Equals(left, right, StringComparison.Ordinal)
                && !string.Equals(a.Key, b.Key, StringComparison.Ordinal);
        }
        // For example "estelles" against "estelle" after flattening only reaches this ratio when
        // both are at least five characters long.
        return TextSimilarity.Ratio(left, right) >= Threshold;
    }

    /// <summary>Lower-case letters and digits only, after dropping a possessive <c>'s</c>
    /// (straight or curly apostrophe), so "Estelle's" flattens to the same name as
    /// "Estelle".</summary>
    private static string Flatten(string term)
    {
        var s = GlossaryText.Clean(term).ToLowerInvariant();
        // Only one possessive ending can end the string, so at most one suffix is ever removed.
        foreach (var suffix in new[] { "'s", "’s" })
        {
            if (s.EndsWith(suffix, StringComparison.Ordinal))
            {
                s = s[..^suffix.Length];
            }
        }
        return new string(s.Where(char.IsLetterOrDigit).ToArray());
    }
}
