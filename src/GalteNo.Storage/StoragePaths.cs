/*
 * Resolves the path of the SQLite database file and of the translation cache folder, both inside a
 * GalteNo folder under the user's local application data.
 */
namespace GalteNo.Storage;

internal static class StoragePaths
{
    public static string DatabasePath
    {
        get
        {
            var root = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
            var folder = Path.Combine(root, "GalteNo");
            // This runs on every read, and CreateDirectory does nothing when the folder already
            // exists, so the folder exists when the path is returned.
            Directory.CreateDirectory(folder);
            return Path.Combine(folder, "lorvedex.db");
        }
    }

    public static string TranslationCacheFolder
    {
        get
        {
            var root = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
            var folder = Path.Combine(root, "GalteNo", "TranslationCache");
            Directory.CreateDirectory(folder);
            return folder;
        }
    }
}
