namespace GalteNo.AppServices;

/// <summary>
/// Keeps local copies of remote images keyed by their URL, for the image controls.
/// </summary>
public interface IImageCacheService
{
    /// <summary>
    /// Local file path for the image, downloading it first when no cached copy exists.
    /// </summary>
    Task<string> GetLocalPathAsync(string imageUrl, CancellationToken cancellationToken = default);

    /// <summary>Deletes the cached file so the next <see cref="GetLocalPathAsync"/> re-downloads it. Used when the server's image changed but the URL is the same (a moderator re-approved the cover).</summary>
    void Evict(string localPath);
}
