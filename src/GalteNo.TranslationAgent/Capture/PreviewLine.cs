using GalteNo.Domain.Translation;

namespace GalteNo.TranslationAgent.Capture;

/// <summary>رکورد نمایش یک قطعه: ناحیه، متن OCR و ترجمهٔ آن.</summary>
public sealed record PreviewLine(
    NormalizedCaptureRegion Region,
    string Source,
    string Translation,
    int Characters,
    double? Confidence);
