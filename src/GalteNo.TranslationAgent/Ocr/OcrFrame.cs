namespace GalteNo.TranslationAgent.Ocr;

/// <summary>
/// One captured frame handed to the OCR engine: a `BGRA` bit buffer with
/// its dimensions and the screen position of its top-left pixel.
/// </summary>
/// <param name="Pixels">
/// Straight (non-premultiplied) `BGRA` rows, four bytes per pixel,
/// stride-exact (no row padding) — the layout the `LorvedexOCR` engine expects
/// (`bAlpha = 0`).
/// </param>
/// <param name="Width">Image width in pixels.</param>
/// <param name="Height">Image height in pixels.</param>
/// <param name="OriginX">Left edge of the frame on the virtual screen.</param>
/// <param name="OriginY">Top edge of the frame on the virtual screen.</param>
/// <remarks>
/// Stride is fixed at `Width * 4` bytes — the encoder side is responsible for
/// emitting tightly packed rows. Coordinates reported back by the engine are
/// relative to this frame; <see cref="OriginX"/> and <see cref="OriginY"/>
/// translate them to virtual-screen coordinates for the overlay.
/// </remarks>
public sealed record OcrFrame(
    byte[] Pixels,
    int Width,
    int Height,
    int OriginX = 0,
    int OriginY = 0)
{
    /// <summary>
    /// Number of bytes the pixel buffer must hold: `Width * Height * 4`
    /// (`BGRA`, four bytes per pixel).
    /// </summary>
    public int ExpectedByteCount => Width * Height * 4;

    /// <summary>
    /// Whether the buffer's length actually matches the declared dimensions —
    /// the encoder's hand-off is only safe to forward to native code when
    /// this holds.
    /// </summary>
    public bool IsValid =>
        Width > 0 && Height > 0 && Pixels is not null && Pixels.Length == ExpectedByteCount;
}
