/*
 * Holds include and exclude rectangles in 0–1 window coordinates, and blanks out the unread parts
 * of a cropped BGRA capture. Create passes both lists through Clean, which drops or repairs bad
 * rectangles, then caps the counts and falls back to the shared Whole instance when nothing is
 * left. ApplyMask turns the rectangles into content-pixel boxes and gets one fill colour from
 * MeanOfKept. It then paints, row by row, the gaps between includes and the spans under excludes.
 * With exactly one include, only the excludes are painted.
 */
namespace GalteNo.Domain.Translation;

using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Serialization;

/// <summary>Include and exclude rectangles in normalized window coordinates. An empty include list means the whole window.</summary>
public sealed record CaptureAreas
{
    /// <summary>
    /// Create applies these caps after cleaning, so any regions beyond them are dropped without
    /// notice.
    /// </summary>
    public const int MaxIncludes = 12;
    public const int MaxExcludes = 24;
    /// <summary>
    /// This is the smallest width and height a cleaned region may have; for example 0.005 of a
    /// 1920-pixel-wide window is about 9.6 pixels.
    /// </summary>
    public const double MinSide = 0.005;

    [JsonPropertyName("includes")]
    public IReadOnlyList<NormalizedCaptureRegion> Includes { get; init; } = [];

    [JsonPropertyName("excludes")]
    public IReadOnlyList<NormalizedCaptureRegion> Excludes { get; init; } = [];

    /// <summary>Whole-window shorthand. Never mutate the returned instance.</summary>
    public static CaptureAreas Whole { get; } = new();

    [JsonIgnore]
    public bool IsWholeWindow => Includes.Count == 0 && Excludes.Count == 0;

    /// <summary>Smallest rectangle covering every include.</summary>
    [JsonIgnore]
    public NormalizedCaptureRegion Bounding => Includes.Count == 0
        ? NormalizedCaptureRegion.Full
        : NormalizedCaptureRegion.FromCorners(
            Includes.Min(static r => r.Left),
            Includes.Min(static r => r.Top),
            Includes.Max(static r => r.Left + r.Width),
            Includes.Max(static r => r.Top + r.Height));

    /// <summary>True when pixels outside the includes or inside an exclude have to be filled.</summary>
    [JsonIgnore]
    public bool RequiresMask => Includes.Count > 1 || Excludes.Count > 0;

    /// <summary>The areas that are actually read — disabled rows are shed.</summary>
    [JsonIgnore]
    public CaptureAreas Active =>
        !Includes.Any(static r => r.Disabled) && !Excludes.Any(static r => r.Disabled)
            ? this
            : Create(Includes.Where(static r => !r.Disabled), Excludes.Where(static r => !r.Disabled));

    /// <summary>Rows exist but every one is switched off: read nothing.</summary>
    [JsonIgnore]
    public bool ReadsNothing => Includes.Count > 0 && Includes.All(static r => r.Disabled);

    /// <summary>
    /// This skips Clean, so the region is stored as given unless it already covers the full window.
    /// </summary>
    public static CaptureAreas FromSingle(NormalizedCaptureRegion region) =>
        region.IsFull ? Whole : new CaptureAreas { Includes = [region] };

    public static CaptureAreas Create(
        IEnumerable<NormalizedCaptureRegion> includes,
        IEnumerable<NormalizedCaptureRegion> excludes)
    {
        // Full-window includes are removed before Take, because they add nothing over an empty
        // list and would otherwise use up slots.
        List<NormalizedCaptureRegion> inc = Clean(includes).Where(static r => !r.IsFull).Take(MaxIncludes).ToList();
        List<NormalizedCaptureRegion> exc = Clean(excludes).Take(MaxExcludes).ToList();
        return inc.Count == 0 && exc.Count == 0
            ? Whole
            : new CaptureAreas { Includes = inc, Excludes = exc };
    }

    /// <summary>
    /// Clean is a lazy iterator, and each call gets its own seen set, so duplicates are found only
    /// within one list.
    /// </summary>
    private static IEnumerable<NormalizedCaptureRegion> Clean(IEnumerable<NormalizedCaptureRegion> source)
    {
        if (source is null)
        {
            yield break;
        }

        HashSet<NormalizedCaptureRegion> seen = [];
        foreach (NormalizedCaptureRegion region in source)
        {
            // NaN has to be rejected here because every comparison with NaN is false, and it would
            // otherwise get past the range test below.
            if (region is null || double.IsNaN(region.Left) || double.IsNaN(region.Top)
                || double.IsNaN(region.Width) || double.IsNaN(region.Height))
            {
                continue;
            }

            // Rectangles already inside the unit square pass through unchanged. Any other
            // rectangle is rebuilt from its corners, and Name and Disabled are copied onto the
            // rebuilt one.
            NormalizedCaptureRegion fixedRect =
                region.Left >= 0 && region.Top >= 0 && region.Width > 0 && region.Height > 0
                    && region.Left + region.Width <= 1 && region.Top + region.Height <= 1
                    ? region
                    : NormalizedCaptureRegion.FromCorners(
                            region.Left, region.Top,
                            region.Left + region.Width, region.Top + region.Height)
                        with
                        {
                            Name = region.Name,
                            Disabled = region.Disabled,
                        };
            // The size check runs after the repair, so a rectangle that the repair shrinks can
            // still be dropped.
            if (fixedRect.Width < MinSide || fixedRect.Height < MinSide || !seen.Add(fixedRect))
            {
                continue;
            }

            yield return fixedRect;
        }
    }

    /// <summary>Fill every non-included or excluded pixel in a BGRA buffer whose rows match content coords.</summary>
    public int ApplyMask(
        byte[] bgra,
        int cropX,
        int cropY,
        int cropWidth,
        int cropHeight,
        int contentWidth,
        int contentHeight)
    {
        ArgumentNullException.ThrowIfNull(bgra);
        // The method returns 0 and leaves the buffer untouched when no mask is needed, when any
        // size is not positive, or when the buffer is shorter than cropWidth*cropHeight*4 bytes.
        if (!RequiresMask || cropWidth <= 0 || cropHeight <= 0 || contentWidth <= 0 || contentHeight <= 0
            || bgra.Length < cropWidth * cropHeight * 4)
        {
            return 0;
        }

        (int X, int Y, int W, int H)[] kept = Includes.Count > 1
            ? Includes.Select(r => r.ToPixels(contentWidth, contentHeight)).ToArray()
            : [];
        (int X, int Y, int W, int H)[] removed = Excludes.Select(r => r.ToPixels(contentWidth, contentHeight)).ToArray();
        (byte b, byte g, byte r) = MeanOfKept(bgra, cropX, cropY, cropWidth, cropHeight, kept, removed);

        int changed = 0;
        List<(int Start, int End)> runs = [];
        for (int row = 0; row < cropHeight; row++)
        {
            // Row indexes the crop, while gy is the same row in content coordinates, which the
            // pixel rectangles use.
            int gy = cropY + row;
            runs.Clear();
            // Example: cropX=100, cropWidth=300, and includes covering content x 150–200 and
            // 250–300 give spans (50,100) and (150,200). The runs are then (0,50), (100,150) and
            // (200,300). A row that no include touches becomes the single run (0,300).
            if (kept.Length > 0)
            {
                List<(int, int)> spans = [];
                foreach ((int kx, int ky, int kw, int kh) in kept)
                {
                    if (gy >= ky && gy < ky + kh)
                    {
                        spans.Add((kx - cropX, kx - cropX + kw));
                    }
                }

                // Sorting by start lets one left-to-right sweep merge overlapping includes.
                // Math.Max keeps a nested span from moving the cursor back.
                spans.Sort();
                int cursor = 0;
                foreach ((int from, int to) in spans)
                {
                    if (from > cursor)
                    {
                        runs.Add((cursor, Math.Min(from, cropWidth)));
                    }

                    cursor = Math.Max(cursor, to);
                }

                if (cursor < cropWidth)
                {
                    runs.Add((Math.Max(cursor, 0), cropWidth));
                }
            }

            // Exclude spans are added even where they overlap a gap; the overlap just paints the
            // same colour twice.
            foreach ((int kx, int ky, int kw, int kh) in removed)
            {
                if (gy >= ky && gy < ky + kh)
                {
                    runs.Add((kx - cropX, kx - cropX + kw));
                }
            }

            if (runs.Count == 0)
            {
                continue;
            }

            foreach ((int start, int end) in runs)
            {
                // Spans can be negative or extend past cropWidth when a rectangle reaches beyond
                // the crop, so clamping keeps every write inside the row.
                int s = Math.Clamp(start, 0, cropWidth);
                int e = Math.Clamp(end, 0, cropWidth);
                for (int x = s; x < e; x++)
                {
                    int o = (row * cropWidth + x) * 4;
                    bgra[o] = b;
                    bgra[o + 1] = g;
                    bgra[o + 2] = r;
                    // Alpha is set to opaque for every painted pixel.
                    bgra[o + 3] = 255;
                }

                changed += Math.Max(0, e - s);
            }
        }

        return changed;
    }

    /// <summary>Flat fill colour: the mean of the sampled pixels that are kept
    /// (inside an include, or anywhere when there are none, and outside every exclude).</summary>
    private static (byte B, byte G, byte R) MeanOfKept(
        byte[] bgra,
        int cropX,
        int cropY,
        int cropWidth,
        int cropHeight,
        (int X, int Y, int W, int H)[] includes,
        (int X, int Y, int W, int H)[] excludes)
    {
        // The step gives about 64 samples along the longer side. For example, a 1280×720 crop gets
        // step 20, which samples a 64×36 grid.
        int step = Math.Max(1, Math.Max(cropWidth, cropHeight) / 64);
        long b = 0;
        long g = 0;
        long r = 0;
        long n = 0;
        for (int y = 0; y < cropHeight; y += step)
        {
            for (int x = 0; x < cropWidth; x += step)
            {
                int gx = cropX + x;
                int gy = cropY + y;
                // Because && binds tighter than ||, a sample is skipped when it lies outside every
                // include (tested only when includes exist) or inside any exclude.
                if (includes.Length > 0
                    && !includes.Any(a => Inside(a, gx, gy))
                    || excludes.Any(a => Inside(a, gx, gy)))
                {
                    continue;
                }

                // The buffer offset uses crop-relative x and y, while the tests above use content
                // coordinates.
                int o = (y * cropWidth + x) * 4;
                b += bgra[o];
                g += bgra[o + 1];
                r += bgra[o + 2];
                n++;
            }
        }

        // Integer division truncates each channel, and black is used when no sample was kept.
        return n == 0 ? ((byte)0, (byte)0, (byte)0) : ((byte)(b / n), (byte)(g / n), (byte)(r / n));
    }

    /// <summary>
    /// The test is half-open, so a pixel at X+W or Y+H is outside the box.
    /// </summary>
    private static bool Inside((int X, int Y, int W, int H) a, int x, int y) =>
        x >= a.X && x < a.X + a.W && y >= a.Y && y < a.Y + a.H;
}
