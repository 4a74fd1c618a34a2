namespace GalteNo.Infrastructure.PublisherConfig;

/// <summary>
/// The override file sits under LocalApplicationData in a "GalteNo" folder, so each user gets
/// their own copy.
/// </summary>
public static class PublisherConfigPaths
{
    /// <summary>
    /// Per-user override (writable). Same shape as appsettings: { "Lorvedex": { "PublisherId": N } }
    /// </summary>
    public static string OverrideFilePath =>
        Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "GalteNo",
            "appsettings.local.json");
}
