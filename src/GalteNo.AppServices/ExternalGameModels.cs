namespace GalteNo.AppServices;

/// <summary>
/// نتیجه‌ی پیش‌نمایشِ یک فایل اجرایی پیش از افزودن.
/// </summary>
/// <param name="Error">دلیل رد؛ تهی یعنی پذیرفته.</param>
public sealed record ExternalGamePreview(
    string ExecutablePath,
    string? Error,
    IReadOnlyList<string> Warnings,
    string SuggestedTitle,
    string WorkingDirectory,
    bool AlreadyAdded);

/// <summary>
/// درخواستِ افزودنِ بازیِ خارجی.
/// </summary>
public sealed record ExternalGameRequest(
    string ExecutablePath,
    string Title,
    string? WorkingDirectory,
    string? CoverImagePath);
