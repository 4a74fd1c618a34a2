using GalteNo.Common.Results;

namespace GalteNo.TranslationIpc;

/// <summary>
/// Failures of the pipe itself on the client side. Codes are stable identifiers; the second text
/// is the Persian message shown to the user.
/// </summary>
public static class IpcErrors
{
    public static Error ConnectTimeout { get; } = new(
        "Ipc.ConnectTimeout",
        "موتور ترجمه در زمان تعیین\u200Cشده پاسخ نداد.");

    public static Error ConnectFailed { get; } = new(
        "Ipc.ConnectFailed",
        "اتصال به موتور ترجمه ممکن نشد.");

    public static Error ConnectCancelled { get; } = new(
        "Ipc.ConnectCancelled",
        "اتصال به موتور ترجمه لغو شد.");

    public static Error NotConnected { get; } = new(
        "Ipc.NotConnected",
        "موتور ترجمه وصل نیست.");

    public static Error MalformedReply { get; } = new(
        "Ipc.MalformedReply",
        "پاسخ موتور ترجمه نامعتبر بود.");

    public static Error AgentError { get; } = new(
        "Ipc.AgentError",
        "موتور ترجمه خطا داد.");

    public static Error RequestCancelled { get; } = new(
        "Ipc.RequestCancelled",
        "درخواست لغو شد.");

    public static Error Disconnected { get; } = new(
        "Ipc.Disconnected",
        "اتصال موتور ترجمه قطع شد.");
}
