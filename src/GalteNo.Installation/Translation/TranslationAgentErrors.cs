/*
 * Holds the five errors the agent controller returns in failed Results. Each pairs a dotted code
 * string, usable for checks and logs, with a user-facing message.
 */
namespace GalteNo.Installation.Translation;

using GalteNo.Common.Results;

public static class TranslationAgentErrors
{
    public static Error NotInstalled { get; } = new(
        "TranslationAgent.NotInstalled",
        "بخش ترجمه نصب نشده است.");

    public static Error AlreadyRunning { get; } = new(
        "TranslationAgent.AlreadyRunning",
        "یک Session ترجمه از قبل در حال اجراست.");

    public static Error StartFailed { get; } = new(
        "TranslationAgent.StartFailed",
        "اجرای موتور ترجمه ممکن نشد.");

    public static Error DidNotBecomeReady { get; } = new(
        "TranslationAgent.DidNotBecomeReady",
        "موتور ترجمه در زمان تعیین\u200Cشده آماده نشد.");

    public static Error NotRunning { get; } = new(
        "TranslationAgent.NotRunning",
        "هیچ Session ترجمه\u200Cای در حال اجرا نیست.");
}
