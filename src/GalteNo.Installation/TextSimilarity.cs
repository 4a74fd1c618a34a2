namespace GalteNo.Installation;

/// <summary>
/// Pure normalized-Levenshtein similarity for comparing a user-supplied product name against a Start-Menu shortcut's display name — each
/// normalized (letters and digits only, lowercased), then scored as <c>1 - distance / maxLength</c>, so identical strings score <c>1.0</c> and
/// fully different strings approach <c>0.0</c>. Two inputs that normalize to nothing at all (e.g. punctuation only) are considered identical (<c>1.0</c>)
/// rather than dividing by zero.
/// </summary>
internal static class TextSimilarity
{
    public static double Compute(string a, string b)
    {
        string left = Normalize(a);
        string right = Normalize(b);

        // Two names with no letters or digits at all count as identical, which also keeps
        // maxLength from being zero.
        if (left.Length == 0 && right.Length == 0)
        {
            return 1.0;
        }
        // When only one side is empty, the score is 0.0.
        if (left.Length == 0 || right.Length == 0)
        {
            return 0.0;
        }

        int distance = LevenshteinDistance(left, right);
        int maxLength = Math.Max(left.Length, right.Length);
        // Example: "halo" and "hale" differ by 1 edit over length 4, giving 1 - 1/4 = 0.75.
        return 1.0 - ((double)distance / maxLength);
    }

    /// <summary>
    /// Dropping spaces and punctuation makes "Game: Part 2" and "game part2" normalize to the same
    /// string.
    /// </summary>
    private static string Normalize(string value) => new(value.Where(char.IsLetterOrDigit).Select(char.ToLowerInvariant).ToArray());

    private static int LevenshteinDistance(string a, string b)
    {
        // The full table takes (a+1)*(b+1) ints, which is fine for short names but grows
        // quadratically.
        int[,] table = new int[a.Length + 1, b.Length + 1];

        for (int i = 0; i <= a.Length; i++)
        {
            table[i, 0] = i;
        }

        for (int j = 0; j <= b.Length; j++)
        {
            table[0, j] = j;
        }

        for (int i = 1; i <= a.Length; i++)
        {
            for (int j = 1; j <= b.Length; j++)
            {
                int cost = a[i - 1] == b[j - 1] ? 0 : 1;
                // These are the deletion, insertion and substitution costs; the smallest of the
                // three wins.
                table[i, j] = Math.Min(Math.Min(table[i - 1, j] + 1, table[i, j - 1] + 1), table[i - 1, j - 1] + cost);
            }
        }

        return table[a.Length, b.Length];
    }
}
