using System.Collections.Generic;

namespace GalteNo.TranslationAgent.Ocr;

/// <summary>
/// One recognised block of text from a frame, in frame-local pixels.
/// </summary>
/// <param name="Text">The recognised text of the block.</param>
/// <param name="Left">Left edge of the block within the frame, in pixels.</param>
/// <param name="Top">Top edge of the block within the frame, in pixels.</param>
/// <param name="Right">Right edge of the block within the frame, in pixels.</param>
/// <param name="Bottom">Bottom edge of the block within the frame, in pixels.</param>
/// <param name="Confidence">
/// How certain the recogniser is about this block, on a 0-to-100 scale;
/// see WindowsOcrEngine.UnmeasuredConfidence for how a block that carries no
/// confidence is valued.
/// </param>
/// <param name="LineCount">
/// How many lines of recognised text the block covers.
/// </param>
public sealed record RecognizedTextBlock(
    string Text,
    int Left,
    int Top,
    int Right,
    int Bottom,
    float Confidence,
    int LineCount)
{
    /// <summary>
    /// Width of the block, in pixels.
    /// </summary>
    public int Width => Right - Left;

    /// <summary>
    /// Height of the block, in pixels.
    /// </summary>
    public int Height => Bottom - Top;

    /// <summary>
    /// Confidence of each line of text in the block, in order, each on a
    /// 0-to-100 scale. An engine that cannot assess a line individually
    /// reports an empty list.
    /// </summary>
    public IReadOnlyList<float> LineConfidences { get; init; } = [];

    /// <summary>
    /// Every word of text in the block, in reading order, each carrying its
    /// own bounding rectangle. An engine that cannot assess individual words
    /// reports an empty list.
    /// </summary>
    public IReadOnlyList<RecognizedWord> Words { get; init; } = [];
}
