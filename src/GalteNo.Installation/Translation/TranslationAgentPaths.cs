/*
 * Locates the agent executable and treats it as installed only when the file exists and
 * AppLayout.IsUntouched accepts it.
 */
namespace GalteNo.Installation.Translation;

using GalteNo.Common.Layout;

public static class TranslationAgentPaths
{
    public static bool IsInstalled => File.Exists(ExecutablePath) && AppLayout.IsUntouched(ExecutablePath);

    public static string ExecutablePath { get; } = AppLayout.AgentExecutable;
}
