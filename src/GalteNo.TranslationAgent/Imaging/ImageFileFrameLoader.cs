using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Runtime.InteropServices;
using GalteNo.Common.Results;
using GalteNo.TranslationAgent.Ocr;

namespace GalteNo.TranslationAgent.Imaging;

/// <summary>
/// Loads an image file into the tight-packed, top-down, BGRA8 frame that
/// <see cref="Ocr.IOcrEngine"/> is written against, so the next step is
/// running OCR rather than fixing it up.
/// </summary>
/// <remarks>
/// GDI+'s format is named for channel order, most-significant byte first,
/// and on a little-endian host the buffer PixelFormat32bppArgb hands
/// back is blue, green, red, alpha in that order — a red frame's first
/// pixel reads 00 00 FF FF. Do not "correct" the suffix.
/// </remarks>
public static class ImageFileFrameLoader
{
    /// <summary>No file with the given path.</summary>
    public static Error FileNotFound { get; } = new(
        "Ocr.ImageNotFound",
        "فایل تصویر پیدا نشد.");

    /// <summary>A file that exists but is not an image Windows can decode.</summary>
    public static Error DecodeFailed { get; } = new(
        "Ocr.ImageDecodeFailed",
        "فایل تصویر قابل خواندن نیست.");

    /// <summary>
    /// Loads <paramref name="path"/> as a frame, at the image's own
    /// dimensions.
    /// </summary>
    public static Result<OcrFrame> Load(string path)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(path);

        // Checked first so a missing path gives FileNotFound rather than DecodeFailed.
        if (!File.Exists(path))
        {
            return Result.Failure<OcrFrame>(FileNotFound);
        }

        try
        {
            // GDI+ reports a file it cannot decode as ArgumentException or OutOfMemoryException;
            // both are turned into DecodeFailed below.
            using var decoded = new Bitmap(path);

            // Conversion rather than trusting the decoder's own format:
            // a palettised or 48bpp source must land in the one layout
            // everything downstream assumes, and DrawImage does that
            // rather than asserting it.
            using var bitmap = new Bitmap(decoded.Width, decoded.Height, PixelFormat.Format32bppArgb);
            // Disposed before the copy so all drawing is done before LockBits reads the pixels.
            using (var graphics = Graphics.FromImage(bitmap))
            {
                graphics.DrawImage(decoded, 0, 0, decoded.Width, decoded.Height);
            }

            return Result.Success(new OcrFrame(
                CopyTightlyPacked(bitmap),
                bitmap.Width,
                bitmap.Height,
                OriginX: 0,
                OriginY: 0));
        }
        catch (ArgumentException)
        {
            return Result.Failure<OcrFrame>(DecodeFailed);
        }
        catch (OutOfMemoryException)
        {
            return Result.Failure<OcrFrame>(DecodeFailed);
        }
    }

    /// <summary>
    /// Copies out a tight-packed, always-top-down pixel buffer: bitmaps can
    /// be bottom-up (negative stride) and strided (padded rows), and this
    /// layout — <c>Stride == 4 * Width</c> and <c>Pixels == Stride *
    /// Height</c> exactly — is what <see cref="OcrFrame"/> expects.
    /// </summary>
    private static byte[] CopyTightlyPacked(Bitmap bitmap)
    {
        var rectangle = new Rectangle(0, 0, bitmap.Width, bitmap.Height);
        var data = bitmap.LockBits(rectangle, ImageLockMode.ReadOnly, PixelFormat.Format32bppArgb);

        try
        {
            // The output stride is exactly 4 × Width, whatever padding the source rows have.
            var stride = bitmap.Width * 4;
            var pixels = new byte[stride * bitmap.Height];
            for (var row = 0; row < bitmap.Height; row++)
            {
                // data.Stride can be negative for a bottom-up bitmap, and adding row × Stride
                // still walks the rows top to bottom.
                var source = IntPtr.Add(data.Scan0, row * data.Stride);
                Marshal.Copy(source, pixels, row * stride, stride);
            }

            return pixels;
        }
        finally
        {
            // In finally so the bitmap is unlocked even if the copy throws.
            bitmap.UnlockBits(data);
        }
    }
}
