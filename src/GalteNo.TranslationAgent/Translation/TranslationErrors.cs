/*
 * Fixed Error values that translation providers return in a failed Result. Each pairs a stable
 * code with a Persian message, and TranslationHealthMonitor's status line shows that message after
 * repeated failures. The providers map 401/403, 429, other failing statuses, timeouts and network
 * errors onto these values.
 */
using GalteNo.Common.Results;

namespace GalteNo.TranslationAgent.Translation;

/// <summary>
/// The errors a translation provider reports instead of throwing.
/// </summary>
public static class TranslationErrors
{
    public static readonly Error ProviderRefused = new("Translation.Refused", "سرویس ترجمه از ترجمه‌ی این متن خودداری کرد.");

    public static readonly Error UnexpectedResponse = new("Translation.UnexpectedResponse", "پاسخ سرویس ترجمه قابل خواندن نبود.");

    public static readonly Error KeyRejected = new("Translation.KeyRejected", "کلید API پذیرفته نشد.");

    public static readonly Error RateLimited = new("Translation.RateLimited", "سقف درخواست‌های سرویس ترجمه پر شده است.");

    public static readonly Error ServiceFailed = new("Translation.ServiceFailed", "سرویس ترجمه درخواست را انجام نداد.");

    public static readonly Error Timeout = new("Translation.Timeout", "سرویس ترجمه به‌موقع پاسخ نداد.");

    public static readonly Error NetworkFailed = new("Translation.Network", "اتصال به سرویس ترجمه برقرار نشد.");
}
