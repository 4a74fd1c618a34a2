namespace GalteNo.AppServices;

/// <summary>Turns the user’s chosen install root plus a content title into a concrete folder.</summary>
/// <remarks>
/// The game is unpacked into <c>{InstallRoot}\{sanitized_title}</c>; the folder is created if missing.
/// </remarks>
internal static class InstallPathResolver
{
    /// <summary>
    /// Creates the folder if absent; an existing folder is reused as is.
    /// </summary>
    public static string ResolveInstallDirectory(string installRoot, string contentTitle)
    {
        string folder = Path.Combine(installRoot, Sanitize(contentTitle));
        Directory.CreateDirectory(folder);
        return folder;
    }

    /// <summary>
    /// Invalid file-name characters become '_', then surrounding whitespace is trimmed; an
    /// all-blank or dots-only result falls back to "_" so the folder never equals or leaves the root.
    /// </summary>
    private static string Sanitize(string value)
    {
        char[] invalidChars = Path.GetInvalidFileNameChars();
        string cleaned = new(value.Select(c => invalidChars.Contains(c) ? '_' : c).ToArray());
        string finalName = cleaned.Trim();
        return string.IsNullOrWhiteSpace(finalName) || finalName.All(c => c == '.' || c == ' ') ? "_" : finalName;
    }
}
