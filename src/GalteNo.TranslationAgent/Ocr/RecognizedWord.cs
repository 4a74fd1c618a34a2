namespace GalteNo.TranslationAgent.Ocr;

/// <summary>
/// One word of recognised text from a frame, in frame-local pixels, with its
/// own bounding rectangle — the finer-grained counterpart to
/// <see cref="RecognizedTextBlock"/>.
/// </summary>
/// <param name="Text">The recognised text of the word.</param>
/// <param name="Left">Left edge of the word within the frame, in pixels.</param>
/// <param name="Top">Top edge of the word within the frame, in pixels.</param>
/// <param name="Right">Right edge of the word within the frame, in pixels.</param>
/// <param name="Bottom">Bottom edge of the word within the frame, in pixels.</param>
/// <param name="Confidence">
/// How certain the recogniser is about this word, on a 0-to-100 scale.
/// </param>
/// <param name="LineIndex">
/// Which line of the source block this word belongs to, counted from zero —
/// so a caller can tell a new line apart from a continuation even at the
/// same horizontal position.
/// </param>
public sealed record RecognizedWord(
    string Text,
    int Left,
    int Top,
    int Right,
    int Bottom,
    float Confidence,
    int LineIndex);
