/*
 * Builds file paths under the application's base directory and can make that directory the working
 * directory.
 */
using System;
using System.IO;

namespace GalteNo.TranslationAgent;

public static class AgentPaths
{
    public static string BaseDirectory { get; } = AppContext.BaseDirectory;

    public static string EnginePath { get; } = Path.Combine(BaseDirectory, "DLL", "MORT_CORE.dll");

    public static string TessdataDirectory { get; } = Path.Combine(BaseDirectory, "tessdata");

    public static string LanguageDataPath(string language)
    {
        // For "eng" this gives tessdata/eng.traineddata under the base directory.
        return Path.Combine(TessdataDirectory, $"{language}.traineddata");
    }

    public static void PinWorkingDirectory()
    {
        // This changes state for the whole process, so any later relative paths resolve against
        // the base directory.
        Directory.SetCurrentDirectory(BaseDirectory);
    }
}
