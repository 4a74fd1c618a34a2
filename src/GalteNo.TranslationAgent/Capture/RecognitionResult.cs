using GalteNo.Common.Results;
using GalteNo.TranslationAgent.Ocr;

namespace GalteNo.TranslationAgent.Capture;

/// <summary>
/// خروجی یک چرخهٔ تشخیص متن روی یک فریم: نتیجهٔ OCR به‌همراه آفست ناحیه در صفحه
/// و ابعاد تصویر ارسال‌شده به OCR.
/// </summary>
public sealed record RecognitionResult(
    Result<OcrOutcome> Outcome,
    int CropX,
    int CropY,
    int ContentWidth,
    int ContentHeight)
{
    /// <summary>پیکسل‌های اختیاری تصویر به‌همراه ابعاد آن.</summary>
    public byte[]? Pixels { get; init; }

    /// <summary>
    /// Width in pixels of Pixels; it is set together with Pixels and has no meaning while Pixels is
    /// null.
    /// </summary>
    public int PixelsWidth { get; init; }

    /// <summary>
    /// Height in pixels of Pixels.
    /// </summary>
    public int PixelsHeight { get; init; }
}
