namespace GalteNo.TranslationAgent.Overlay;

/// <summary>
/// Reads a text block's own colours from the captured pixels: the background is the colour most
/// common along the block's edge, the text is the average of the pixels that stand furthest from
/// it.
/// </summary>
internal static class TextColorSampler
{
    /// <summary>How far (sum of the three channel differences) a pixel must be from the background to count as text.</summary>
    private const int MinContrast = 96;

    /// <summary>
    /// The text and background colours (0xAARRGGBB, opaque) inside the block's box of a BGRA
    /// image; either is null when the pixels are missing, the box is empty, or no pixel stands
    /// out from the background.
    /// </summary>
    public static (uint? Foreground, uint? Background) SampleColors(byte[]? bgra, int width, int height, int left, int top, int right, int bottom)
    {
        left = Math.Max(0, left);
        top = Math.Max(0, top);
        right = Math.Min(width, right);
        bottom = Math.Min(height, bottom);
        if (bgra is null || right - left < 2 || bottom - top < 2)
        {
            return (null, null);
        }

        // The edge ring votes on the background, colours quantised to 5 bits a channel so noise
        // does not split the vote.
        var votes = new Dictionary<int, (int Count, long B, long G, long R)>();
        void Vote(int x, int y)
        {
            var i = (y * width + x) * 4;
            var key = (bgra[i] >> 3) | ((bgra[i + 1] >> 3) << 5) | ((bgra[i + 2] >> 3) << 10);
            votes.TryGetValue(key, out var v);
            votes[key] = (v.Count + 1, v.B + bgra[i], v.G + bgra[i + 1], v.R + bgra[i + 2]);
        }

        for (var x = left; x < right; x++)
        {
            Vote(x, top);
            Vote(x, bottom - 1);
        }

        for (var y = top + 1; y < bottom - 1; y++)
        {
            Vote(left, y);
            Vote(right - 1, y);
        }

        var winner = votes.Values.MaxBy(v => v.Count);
        int bgB = (int)(winner.B / winner.Count), bgG = (int)(winner.G / winner.Count), bgR = (int)(winner.R / winner.Count);

        // The pixels furthest from the background are the glyphs' cores; the most distant quarter
        // of those past the contrast floor is averaged, which leaves out anti-aliased edges.
        var distant = new List<(int Distance, int Index)>();
        for (var y = top; y < bottom; y++)
        {
            for (var x = left; x < right; x++)
            {
                var i = (y * width + x) * 4;
                var distance = Math.Abs(bgra[i] - bgB) + Math.Abs(bgra[i + 1] - bgG) + Math.Abs(bgra[i + 2] - bgR);
                if (distance >= MinContrast)
                {
                    distant.Add((distance, i));
                }
            }
        }

        var background = Argb(bgR, bgG, bgB);
        if (distant.Count == 0)
        {
            return (null, background);
        }

        var core = distant.OrderByDescending(d => d.Distance).Take(Math.Max(1, distant.Count / 4)).ToList();
        return (Argb((int)core.Average(c => bgra[c.Index + 2]), (int)core.Average(c => bgra[c.Index + 1]), (int)core.Average(c => bgra[c.Index])), background);
    }

    private static uint Argb(int r, int g, int b) => 0xFF000000u | ((uint)r << 16) | ((uint)g << 8) | (uint)b;
}
