namespace GalteNo.Installation;

/// <summary>
/// Minimal <c>*</c>-only glob match used to locate a downloaded asset by name.
/// </summary>
internal static class SimpleGlob
{
    /// <summary>
    /// Matches <paramref name="value"/> against <paramref name="pattern"/>, where <c>*</c> stands for any run of characters. Matching is
    /// case-insensitive (ordinal).
    /// </summary>
    public static bool IsMatch(string value, string pattern)
    {
        // A pattern with no '*' produces a single segment, which then has to be both prefix and
        // suffix, so only an exact match passes apart from case.
        string[] segments = pattern.Split('*');

        int position = 0;
        for (int i = 0; i < segments.Length; i++)
        {
            string segment = segments[i];
            if (segment.Length == 0)
            {
                // A leading or trailing '*' (or two in a row) contributes a segment that matches the empty string — nothing to check.
                continue;
            }

            if (i == 0)
            {
                if (!value.StartsWith(segment, StringComparison.OrdinalIgnoreCase))
                {
                    return false;
                }

                position = segment.Length;
            }
            else
            {
                // The search starts after the previous match so that segments keep their order and
                // never overlap.
                int found = value.IndexOf(segment, position, StringComparison.OrdinalIgnoreCase);
                if (found < 0)
                {
                    return false;
                }

                position = found + segment.Length;
            }
        }

        // No trailing '*' → the value must end with the last segment.
        return pattern.EndsWith('*') || value.EndsWith(segments[^1], StringComparison.OrdinalIgnoreCase);
    }
}
