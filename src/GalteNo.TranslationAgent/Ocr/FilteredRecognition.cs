namespace GalteNo.TranslationAgent.Ocr;

/// <summary>
/// A recognition result after <see cref="RecognitionGate"/> has screened it. What
/// the agent is handed is never the engine's raw <see cref="OcrOutcome"/>
/// when there is something to hand back: it is this, so a page the engine
/// misjudged cannot reach translation as if it were a sentence.
/// </summary>
/// <param name="Verdict">What the screening judged, and why.</param>
/// <param name="Text">
/// Source text for the blocks that survived screening, joined for the byte
/// budget and for anything still expecting one string.
/// </param>
/// <param name="Blocks">
/// Surviving blocks in reading order — the geometry the paint path projects
/// per block, not the joined string.
/// </param>
/// <param name="Rejected">What screening set aside and why, for diagnostics.</param>
/// <param name="ConfidenceAvailable">
/// Whether the engine reported confidence at all. When it does not, there was
/// nothing to screen on, and a later pass must not wait forever for a figure
/// that will not come.
/// </param>
public sealed record FilteredRecognition(
    RecognitionVerdict Verdict,
    string Text,
    IReadOnlyList<RecognizedTextBlock> Blocks,
    IReadOnlyList<RecognizedTextBlock> Rejected,
    bool ConfidenceAvailable);
