namespace GalteNo.Domain.Translation;

/// <summary>
/// How closely two pieces of text resemble each other; case is ignored.
/// </summary>
public static class TextSimilarity
{
    /// <summary>
    /// The similarity of the two texts as a ratio between 0 (nothing shared) and 1
    /// (identical, ignoring case), from the Levenshtein edit distance.
    /// </summary>
    public static double Ratio(string a, string b)
    {
        ArgumentNullException.ThrowIfNull(a);
        ArgumentNullException.ThrowIfNull(b);

        // Two empty texts count as identical and one empty text shares nothing; this also keeps
        // the division below from dividing by zero.
        if (a.Length == 0 && b.Length == 0)
        {
            return 1;
        }

        if (a.Length == 0 || b.Length == 0)
        {
            return 0;
        }

        // Two rows of the edit-distance table are kept and swapped after each row, so memory grows
        // with b only.
        var previous = new int[b.Length + 1];
        var current = new int[b.Length + 1];

        for (var j = 0; j <= b.Length; j++)
        {
            previous[j] = j;
        }

        for (var i = 1; i <= a.Length; i++)
        {
            current[0] = i;

            for (var j = 1; j <= b.Length; j++)
            {
                // Both characters are upper-cased with the invariant culture, so the result does
                // not change with the user's locale.
                var substitution = char.ToUpperInvariant(a[i - 1]) == char.ToUpperInvariant(b[j - 1])
                    ? 0
                    : 1;

                current[j] = Math.Min(
                    Math.Min(current[j - 1] + 1, previous[j] + 1),
                    previous[j - 1] + substitution);
            }

            (previous, current) = (current, previous);
        }

        // Distance over the longer length, so "abc" against "abd" gives 1 - 1/3, about 0.67.
        return 1 - (double)previous[b.Length] / Math.Max(a.Length, b.Length);
    }
}
