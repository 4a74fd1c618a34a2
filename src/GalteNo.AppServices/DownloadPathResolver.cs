namespace GalteNo.AppServices;

internal static class DownloadPathResolver
{
    /// <summary>
    /// Creates the folder as a side effect, so it exists before the engine writes into it.
    /// </summary>
    public static string ResolveBoxDirectory(string rootFolder, string contentTitle, string boxTitle)
    {
        var path = Path.Combine(rootFolder, Sanitize(contentTitle), Sanitize(boxTitle));
        Directory.CreateDirectory(path);
        return path;
    }

    private static string Sanitize(string value)
    {
        var invalidChars = Path.GetInvalidFileNameChars();
        // Invalid file-name characters become "_", then the edges are trimmed, e.g. "Game: Part 1
        // " gives "Game_ Part 1".
        var cleaned = new string(value.Select(c => invalidChars.Contains(c) ? '_' : c).ToArray()).Trim();
        // A title that is empty or only dots after cleaning becomes "_" so Path.Combine never gets an
        // empty or relative segment.
        return string.IsNullOrWhiteSpace(cleaned) || cleaned.All(c => c == '.' || c == ' ') ? "_" : cleaned;
    }
}
