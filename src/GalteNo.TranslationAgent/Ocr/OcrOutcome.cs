namespace GalteNo.TranslationAgent.Ocr;

/// <summary>
/// Result of one recognition pass, reduced to what the rest of the pipeline
/// needs: the recognized source text and how long native recognition took.
/// </summary>
/// <param name="Text">
/// Every recognized line joined by <c>Environment.NewLine</c>, empty when the
/// frame held no readable text — expected between polls, not an error.
/// </param>
/// <param name="Elapsed">
/// Wall time spent inside the native recognize call (excluding buffer
/// marshalling), for latency diagnostics.
/// </param>
/// <param name="Blocks">
/// Recognized lines with their bounding rectangles, confidence and word
/// layout, relative to the crop that was recognized. Empty when the engine
/// reported no layout — the engine still returns usable text then.
/// </param>
public sealed record OcrOutcome(
    string Text,
    TimeSpan Elapsed,
    IReadOnlyList<RecognizedTextBlock> Blocks)
{
    /// <summary>Convenience for callers that only have text and timing.</summary>
    public OcrOutcome(string text, TimeSpan elapsed) : this(text, elapsed, Array.Empty<RecognizedTextBlock>()) { }

    /// <summary>Whether the pass produced any usable source text.</summary>
    public bool HasText => !string.IsNullOrWhiteSpace(Text);

    /// <summary>Whether the pass produced layout, and not text alone.</summary>
    public bool HasLayout => Blocks.Count > 0;
}
