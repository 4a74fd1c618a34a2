/*
 * Builds the Error values the API clients return for network failures, missing items and invalid
 * responses, each pairing a fixed code with a Persian message that embeds the given detail.
 */
using GalteNo.Common.Results;

namespace GalteNo.Api;

/// <summary>
/// تعاریف خطاهای مربوط به ارتباط با API.
/// </summary>
internal static class ApiErrors
{
    /// <summary>
    /// Only the exception's Message goes into the text.
    /// </summary>
    public static Error Network(Exception exception) =>
        new("Api.Network", $"خطای شبکه هنگام ارتباط با سرور Lorvedex: {exception.Message}");

    public static Error NotFound(string requestUri) =>
        new("Api.NotFound", $"موردی با این مشخصات در Lorvedex پیدا نشد. ({requestUri})");

    public static Error InvalidResponse(string details) =>
        new("Api.InvalidResponse", $"پاسخ نامعتبر از سرور Lorvedex: {details}");
}
