using System;

namespace GalteNo.TranslationAgent.Imaging;

/// <summary>
/// Conditions a captured frame for the recogniser — locally, so nothing
/// leaves the machine.
/// </summary>
/// <remarks>
/// Stretching the grey-point histogram between a near-black and a
/// near-white percentile recovers contrast without inventing any.
/// </remarks>
public static class FramePreprocessor
{
    /// <summary>The fraction of pixels treated as outliers at the dark end.</summary>
    private const double OutlierFraction = 0.02;

    /// <summary>The fraction of pixels treated as outliers at the bright end.</summary>
    private const double BrightOutlierFraction = 0.001;

    /// <summary>
    /// Every <c>SampleStride</c>-th pixel is sampled for the histogram.
    /// </summary>
    private const int SampleStride = 4;

    /// <summary>
    /// Histogram spread, after outlier clipping, below which the frame is
    /// treated as noise and stretching it would only amplify that noise.
    /// </summary>
    private const int MinimumSpread = 16;

    /// <summary>
    /// A post-clipping spread larger than this means the frame is already
    /// contrasty enough, so it is not stretched.
    /// </summary>
    private const int AlreadyContrasty = 160;

    /// <summary>
    /// Local-contrast enhancement radius in pixels: the box's smallest dimension
    /// is 2 * 24 + 1 = 49 px, well above a typical game-text stroke, so a
    /// character registers as an excursion above or below its surround rather
    /// than as part of the background.
    /// </summary>
    public const int LocalRadius = 24;
    /// <summary>Local-contrast enhancement output gain (the config default).</summary>
    public const int LocalGainDefault = 3;
    /// <summary>
    /// Default for the gain parameter of EnhanceLocal, which needs a compile-time constant.
    /// </summary>
    public const int LocalGain = LocalGainDefault;

    /// <summary>
    /// Enhances <paramref name="pixels"/> in place:
    /// - Off leaves <paramref name="pixels"/> untouched;
    /// - Greyscale converts every pixel to its luminance;
    /// - LocalContrast is not handled here (see <see cref="EnhanceLocal"/>);
    /// - Histogram stretches the grey-point histogram between two luminance
    ///   percentiles; a frame whose clipped spread is too flat or already
    ///   contrasty is only converted to grey.
    /// Returns whether the frame was stretched or converted by the
    /// Greyscale mode.
    /// </summary>
    public static bool Enhance(byte[] pixels, PreprocessMode mode)
    {
        ArgumentNullException.ThrowIfNull(pixels);

        // Fewer than four bytes holds no complete BGRA pixel.
        if (pixels.Length < 4 || mode == PreprocessMode.Off)
        {
            return false;
        }

        if (mode == PreprocessMode.Greyscale)
        {
            ToGreyscale(pixels);
            return true;
        }

        if (mode == PreprocessMode.LocalContrast)
        {
            return false;
        }

        var histogram = BuildHistogram(pixels);
        long sampled = 0;
        foreach (var count in histogram)
        {
            sampled += count;
        }

        // Stays zero only when no pixel was sampled; kept as a guard so Percentile never runs on
        // an empty histogram.
        if (sampled == 0)
        {
            return false;
        }

        var low = Percentile(histogram, sampled, OutlierFraction);
        // The bright end clips fewer outliers than the dark end, so small bright highlights do not
        // pull the white point down.
        var high = Percentile(histogram, sampled, 1 - BrightOutlierFraction);

        // A flat or already contrasty frame is still made grey but reports false, because it was
        // not stretched.
        if (high - low < MinimumSpread || high - low > AlreadyContrasty)
        {
            ToGreyscale(pixels);
            return false;
        }

        var map = new byte[256];
        // With low 40 and high 200 the scale is 255 / 160 ≈ 1.59, so value 40 maps to 0, 120 to
        // 127 and 200 or above to 255.
        var scale = 255.0 / (high - low);
        for (var value = 0; value < 256; value++)
        {
            var stretched = (value - low) * scale;
            map[value] = (byte)Math.Clamp(stretched, 0, 255);
        }

        // Alpha, the fourth byte of each pixel, is left as it was.
        for (var i = 0; i + 3 < pixels.Length; i += 4)
        {
            var grey = map[Luminance(pixels[i + 2], pixels[i + 1], pixels[i])];

            pixels[i] = grey;
            pixels[i + 1] = grey;
            pixels[i + 2] = grey;
        }

        return true;
    }

    /// <summary>
    /// Boosts local contrast by subtracting an integral-image box mean: dim
    /// glyph strokes are excursions above / below the neighbourhood and come
    /// out strongly visible against a mid-grey field.
    /// </summary>
    public static bool EnhanceLocal(byte[] pixels, int width, int height, int radius = LocalRadius, int gain = LocalGain)
    {
        ArgumentNullException.ThrowIfNull(pixels);

        // The buffer must hold every pixel of the stated size; a shorter buffer would be indexed
        // out of range below.
        if (width <= 0 || height <= 0 || pixels.Length < width * height * 4)
        {
            return false;
        }

        var grey = new byte[width * height];
        for (int i = 0, p = 0; p + 3 < pixels.Length && i < grey.Length; i++, p += 4)
        {
            grey[i] = Luminance(pixels[p + 2], pixels[p + 1], pixels[p]);
        }

        // One extra row and column of zeros lets a box sum use four lookups with no edge cases.
        // Entries are ints, so a frame totalling more than about 8.4 million pixels at full white
        // can overflow.
        var integral = new int[(width + 1) * (height + 1)];
        for (var y = 0; y < height; y++)
        {
            var rowSum = 0;
            for (var x = 0; x < width; x++)
            {
                var value = grey[(y * width) + x];
                rowSum += value;
                integral[((y + 1) * (width + 1)) + (x + 1)] = integral[(y * (width + 1)) + (x + 1)] + rowSum;
            }
        }

        for (var y = 0; y < height; y++)
        {
            // The box is clipped at the frame edges, so count shrinks there and the mean covers
            // only real pixels.
            var top = Math.Max(0, y - radius);
            var bottom = Math.Min(height - 1, y + radius);
            for (var x = 0; x < width; x++)
            {
                var left = Math.Max(0, x - radius);
                var right = Math.Min(width - 1, x + radius);
                var count = (right - left + 1) * (bottom - top + 1);
                var sum = integral[((bottom + 1) * (width + 1)) + (right + 1)]
                    - integral[(top * (width + 1)) + (right + 1)]
                    - integral[((bottom + 1) * (width + 1)) + left]
                    + integral[(top * (width + 1)) + left];
                // Integer division; for example a residual of +20 at gain 3 gives 128 + 60 = 188.
                var mean = sum / count;
                var residual = grey[(y * width) + x] - mean;
                var boosted = (byte)Math.Clamp(128 + (residual * gain), 0, 255);
                var oi = ((y * width) + x) * 4;
                pixels[oi] = boosted;
                pixels[oi + 1] = boosted;
                pixels[oi + 2] = boosted;
            }
        }

        return true;
    }

    private static void ToGreyscale(byte[] pixels)
    {
        for (var i = 0; i + 3 < pixels.Length; i += 4)
        {
            var grey = Luminance(pixels[i + 2], pixels[i + 1], pixels[i]);

            pixels[i] = grey;
            pixels[i + 1] = grey;
            pixels[i + 2] = grey;
        }
    }

    /// <summary>
    /// Samples every fourth pixel, so percentiles come from about a quarter of the frame.
    /// </summary>
    private static int[] BuildHistogram(byte[] pixels)
    {
        var histogram = new int[256];
        for (var i = 0; i + 3 < pixels.Length; i += SampleStride * 4)
        {
            histogram[Luminance(pixels[i + 2], pixels[i + 1], pixels[i])]++;
        }

        return histogram;
    }

    private static int Percentile(int[] histogram, long sampled, double fraction)
    {
        // At least one, so a small sample still returns the first populated value instead of 0.
        var target = Math.Max(1, (long)(sampled * fraction));
        long seen = 0;
        for (var value = 0; value < histogram.Length; value++)
        {
            seen += histogram[value];
            if (seen >= target)
            {
                return value;
            }
        }

        return histogram.Length - 1;
    }

    private static byte Luminance(byte r, byte g, byte b)
    {
        // Weights 0.299, 0.587 and 0.114; the largest result, with all channels 255, is 255, so
        // the byte cast never wraps.
        return (byte)((r * 299 + g * 587 + b * 114) / 1000);
    }
}
