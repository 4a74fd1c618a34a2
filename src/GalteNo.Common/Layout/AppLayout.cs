namespace GalteNo.Common.Layout;

/// <summary>
/// Where the launcher's files sit: settings under <c>Data</c> beside the launcher, the translation
/// agent in its own <c>Agent</c> folder (it pins its working directory there).
/// </summary>
public static class AppLayout
{
    private static string Root { get; } = AppContext.BaseDirectory;

    public static string DataDirectory { get; } = Path.Combine(Root, "Data");

    public static string AgentExecutable { get; } = Path.Combine(Root, "Agent", "LorvedexTranslationAgent.exe");

    /// <summary>
    /// True when the file lies inside the application's own folder and is a plain file, not a link
    /// that points somewhere else.
    /// </summary>
    public static bool IsUntouched(string path)
    {
        var full = Path.GetFullPath(path);
        if (!full.StartsWith(Path.GetFullPath(Root), StringComparison.OrdinalIgnoreCase))
            return false;
        var info = new FileInfo(full);
        return info.Exists && info.LinkTarget is null;
    }
}
