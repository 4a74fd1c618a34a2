using GalteNo.Common.Results;

namespace GalteNo.TranslationAgent.Ocr;

/// <summary>
/// Failure vocabulary for the OCR subsystem. They live on its own rather
/// than in <see cref="AgentErrors"/> because the subsystem can be split off
/// into a separate project, and a central error list would then be the
/// thing forcing that split of; each failure mode is its own constant in
/// whatever file owns the code that raises it.
/// </summary>
/// <remarks>
/// <para>
/// Kept apart from the capture and completion codes for the same reason:
/// when recognition loses and no translation arrives there is no way to
/// reconstruct afterwards which stage failed, and this subsystem fails in
/// ways the rest of the pipeline cannot (a missing data file, an unsupported
/// instruction set, a native library that refuses to load).
/// </para>
/// <para>
/// Messages are written in Persian. The failure is reported by the caller;
/// the technical detail stays out of the message and out of the way.
/// </para>
/// </remarks>
public static class OcrErrors
{
    /// <summary>
    /// The JIT compiler could not find the `AVX2`
    /// instruction set on the available central processing unit. Newer
    /// OCR builds assume it; on a processor without it the native engine
    /// cannot run at all. This is a machine limitation rather than a
    /// configuration one, so no amount of retrying or re-scaling the image
    /// helps; the run has to fall back to a server-side engine.
    /// </summary>
    public static Error CpuNotSupported { get; } =
        new("Ocr.CpuNotSupported", "این پردازنده از AVX2 پشتیبانی نمی‌کند و موتور OCR روی آن قابل اجرا نیست.");

    /// <summary>MORT_CORE.dll was not found next to the executable.</summary>
    public static Error EngineMissing { get; } =
        new("Ocr.EngineMissing", "فایل موتور OCR (MORT_CORE.dll) کنار برنامه پیدا نشد.");

    /// <summary>Language data (traineddata) was not found.</summary>
    public static Error LanguageDataMissing { get; } =
        new("Ocr.LanguageDataMissing", "فایل زبان OCR (traineddata) پیدا نشد.");

    /// <summary>
    /// The native library could not be loaded. Almost
    /// always a missing Visual C++ runtime or an architecture mismatch
    /// (the process is not the `x64` build).
    /// </summary>
    public static Error EngineLoadFailed { get; } =
        new("Ocr.EngineLoadFailed", "بارگذاری موتور OCR شکست خورد. احتمالاً Visual C++ Redistributable نصب نیست.");

    /// <summary>``Initialize`` called twice without disposing.</summary>
    public static Error AlreadyInitialized { get; } =
        new("Ocr.AlreadyInitialized", "موتور OCR قبلاً مقداردهی اولیه شده است.");

    /// <summary>``Recognize`` called before ``Initialize``.</summary>
    public static Error NotInitialized { get; } =
        new("Ocr.NotInitialized", "موتور OCR هنوز مقداردهی اولیه نشده است.");

    /// <summary>
    /// Pixel buffer is null, or its size does not match the declared
    /// width and height. The byte layout is the native one described on
    /// <see cref="OcrFrame"/>.
    /// </summary>
    public static Error InvalidFrame { get; } =
        new("Ocr.InvalidFrame", "تصویر ورودی معتبر نیست (اندازه‌ی بافر با ابعاد تصویر هم‌خوانی ندارد).");

    /// <summary>Native create/init returned no handle.</summary>
    public static Error InitializationFailed { get; } =
        new("Ocr.InitializationFailed", "مقداردهی اولیه‌ی موتور OCR شکست خورد.");

    /// <summary>The native recognize call failed.</summary>
    public static Error RecognitionFailed { get; } =
        new("Ocr.RecognitionFailed", "اجرای OCR روی این تصویر شکست خورد.");
}
