/*
 * Holds the settings for initializing the OCR engine: language, areas, zoom, debug captures and
 * preprocessing.
 */
using GalteNo.Domain.Translation;
using GalteNo.TranslationAgent.Imaging;

namespace GalteNo.TranslationAgent.Ocr;

public sealed record OcrEngineOptions(
    string Language,
    IReadOnlyList<OcrAreaDefinition> Areas,
    float ZoomFactor = 1.0f,
    bool SaveDebugCaptures = false,
    PreprocessMode Preprocess = PreprocessMode.Off,
    int LocalRadius = 24,
    int LocalGain = 3,
    int OcrThreads = 0)
{
    /// <summary>
    /// Uses English with no areas, so one cut area covers the whole frame.
    /// </summary>
    public static OcrEngineOptions Default { get; } = new("eng", [], 1.0f, false);
}
