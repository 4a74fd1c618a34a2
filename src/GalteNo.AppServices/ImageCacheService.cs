/*
 * Turns an image reference into a local file path. Existing fully qualified local files pass
 * through unchanged. Relative and protocol-relative references are made absolute against the
 * configured site base. HTTP or HTTPS images are downloaded into a per-user cache folder under a
 * SHA-256 name. Overlapping requests for one URL share a single download task, and a file already
 * in the cache is reused across runs. SVG images, bad references and failed downloads all give
 * null.
 */
using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Text;

using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;

namespace GalteNo.AppServices;

internal sealed class ImageCacheService : IImageCacheService
{
    private readonly HttpClient _httpClient;
    private readonly ILogger<ImageCacheService> _logger;
    private readonly string _cacheDirectory;
    private readonly string _siteBase;
    /// <summary>
    /// Keyed by absolute URL, and each entry is removed once a caller finishes awaiting it, so it
    /// only joins calls that overlap in time.
    /// </summary>
    private readonly ConcurrentDictionary<string, Task<string?>> _inFlight = new();

    public ImageCacheService(HttpClient httpClient, IConfiguration configuration, ILogger<ImageCacheService> logger)
    {
        _httpClient = httpClient;
        _logger = logger;
        // The trailing slash is trimmed so that a reference such as "/img/a.png" joins to the base
        // without a double slash.
        _siteBase = (configuration["Website:BaseUrl"] ?? "https://site.example").TrimEnd('/');
        _cacheDirectory = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "GalteNo", "ImageCache");
        // Created up front so later temporary writes and moves have a folder to land in.
        Directory.CreateDirectory(_cacheDirectory);
    }

    public async Task<string?> GetLocalPathAsync(string imageUrl, CancellationToken cancellationToken = default)
    {
        if (string.IsNullOrWhiteSpace(imageUrl))
        {
            return null;
        }

        // A path such as "C:\img\a.png" is returned only if the file exists; nothing is copied
        // into the cache.
        if (!imageUrl.Contains("://", StringComparison.Ordinal) && Path.IsPathFullyQualified(imageUrl))
        {
            return File.Exists(imageUrl) ? imageUrl : null;
        }

        string? absolute = AbsoluteUrl(imageUrl);
        if (absolute is null)
        {
            return null;
        }

        // Only the URL path is checked, so a query string cannot hide a ".svg" extension.
        if (new Uri(absolute).AbsolutePath.EndsWith(".svg", StringComparison.OrdinalIgnoreCase))
        {
            return null;
        }

        // A caller that joins an existing entry awaits the task started with the first caller's
        // token, so its own token does not cancel the shared download.
        Task<string?> download = _inFlight.GetOrAdd(absolute, url => DownloadAndCacheAsync(url, cancellationToken));
        try
        {
            return await download.ConfigureAwait(false);
        }
        finally
        {
            // The first caller to finish removes the entry; callers already waiting keep their
            // reference to the task.
            _inFlight.TryRemove(absolute, out _);
        }
    }

    internal string? AbsoluteUrl(string reference)
    {
        string candidate = reference.Trim();
        if (candidate.StartsWith("//", StringComparison.Ordinal))
        {
            candidate = "https:" + candidate;
        }
        else if (candidate.StartsWith('/'))
        {
            candidate = _siteBase + candidate;
        }

        if (!Uri.TryCreate(candidate, UriKind.Absolute, out Uri? uri) || !(uri.Scheme is "http" or "https"))
        {
            return null;
        }

        return uri.AbsoluteUri;
    }

    public void Evict(string localPath)
    {
        try
        {
            string fullPath = Path.GetFullPath(localPath);
            // The separator is appended so that a sibling folder whose name merely starts with the
            // cache folder's name does not pass the check.
            if (fullPath.StartsWith(_cacheDirectory + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
            {
                File.Delete(fullPath);
            }
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or ArgumentException)
        {
            _logger.LogWarning(exception, "Could not delete a bad cached image: {Path}", localPath);
        }
    }

    /// <summary>
    /// The bytes go to a uniquely named temporary file that is then moved into place, so a partial
    /// download never sits under the final name.
    /// </summary>
    private async Task<string?> DownloadAndCacheAsync(string imageUrl, CancellationToken cancellationToken)
    {
        string localPath = ResolveLocalPath(imageUrl);
        if (File.Exists(localPath))
        {
            return localPath;
        }

        try
        {
            byte[] bytes = await _httpClient.GetByteArrayAsync(imageUrl, cancellationToken).ConfigureAwait(false);
            string temporaryPath = $"{localPath}.{Guid.NewGuid():N}.tmp";
            await File.WriteAllBytesAsync(temporaryPath, bytes, cancellationToken).ConfigureAwait(false);
            try
            {
                File.Move(temporaryPath, localPath, true);
            }
            catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
            {
                try
                {
                    File.Delete(temporaryPath);
                }
                catch (Exception deleteException) when (deleteException is IOException or UnauthorizedAccessException)
                {
                }

                // If the move failed but another writer already produced the file, the result is
                // still success. Otherwise the rethrown exception reaches the outer catch and null
                // is returned.
                if (!File.Exists(localPath))
                {
                    throw;
                }
            }

            return localPath;
        }
        catch (Exception exception) when (exception is HttpRequestException or TaskCanceledException or IOException or UnauthorizedAccessException)
        {
            // TaskCanceledException covers both HttpClient timeouts and cancellation; both are
            // logged and give null instead of propagating.
            _logger.LogWarning(exception, "Failed to cache image: {Url}", imageUrl);
            return null;
        }
    }

    /// <summary>
    /// The name is the 64-character hex SHA-256 of the full URL plus the path's extension. An
    /// extension longer than five characters including the dot, or a missing one, becomes ".img";
    /// for example, ".jpeg" is kept.
    /// </summary>
    private string ResolveLocalPath(string imageUrl)
    {
        string hash = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(imageUrl)));
        string extension = Path.GetExtension(new Uri(imageUrl, UriKind.Absolute).LocalPath);
        if (string.IsNullOrWhiteSpace(extension) || extension.Length > 5)
        {
            extension = ".img";
        }

        return Path.Combine(_cacheDirectory, hash + extension);
    }
}
