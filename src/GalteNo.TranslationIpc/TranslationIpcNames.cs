/*
 * Shared constants that both ends use to open the same local pipe, with one server instance.
 */
namespace GalteNo.TranslationIpc;

/// <summary>
/// نام‌گذاری Pipe محلی.
/// </summary>
public static class TranslationIpcNames
{
    public const string PipeName = "LorvedexTranslationAgent";
    public const int MaxServerInstances = 1;
    public static TimeSpan ReadyTimeout { get; } = TimeSpan.FromSeconds(5);
}
