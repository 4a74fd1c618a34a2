using GalteNo.Common.Results;

namespace GalteNo.TranslationAgent.Capture;

/// <summary>
/// کدهای Error شناخته‌شده برای failure pathهای Capture و OCR.
/// </summary>
public static class CaptureErrors
{
    /// <summary>کاربر در picker سیستمی Windows Graphics Capture پنجره‌ای انتخاب نکرد.</summary>
    public static Error ConsentDeclined { get; } =
        new("Capture.ConsentDeclined", "کاربر پنجره\u200Cای برای Capture انتخاب نکرد.");

    /// <summary>راه‌اندازی سشن Capture شکست خورد.</summary>
    public static Error SetupFailed { get; } =
        new("Capture.SetupFailed", "راه\u200Cاندازی Capture ممکن نشد.");

    /// <summary>هیچ frameی از پنجرهٔ انتخاب‌شده دریافت نشد.</summary>
    public static Error NoFrame { get; } =
        new("Capture.NoFrame", "هیچ Frame ای از پنجره\u200Cی انتخاب\u200Cشده دریافت نشد.");
}
