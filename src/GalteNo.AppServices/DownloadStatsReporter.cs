using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text;

namespace GalteNo.AppServices;

/// <summary>
/// Counts a launcher download against the content's download gauge — once per file the user
/// actually requested (per box, not per part, so a 3-part movie counts as one download). Best
/// effort: no response, no retry. Fire-and-forget from the start pipeline.
/// </summary>
internal sealed class DownloadStatsReporter : IDownloadStatsReporter
{
    internal const string ClientName = "launcher-stats";

    private readonly IHttpClientFactory _http;
    private readonly string _baseUrl;
    private readonly string _visitor;
    private readonly ILogger<DownloadStatsReporter> _logger;

    public DownloadStatsReporter(IHttpClientFactory http, IConfiguration configuration, ILogger<DownloadStatsReporter> logger)
    {
        _http = http;
        _baseUrl = (configuration["Website:BaseUrl"] ?? "https://content-site.example").TrimEnd('/');
        // Stable anonymous visitor id: the first 30 hex characters of a SHA-256 hash of machine
        // and user name, prefixed "l-", so the same account on the same machine always reports the
        // same id.
        _visitor = "l-" + Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(Environment.MachineName + "|" + Environment.UserName))).Substring(0, 30).ToLowerInvariant();
        _logger = logger;
    }

    public async Task ReportDownloadStartedAsync(int contentId)
    {
        try
        {
            // Caps the whole report at 8 seconds, since the caller never awaits or cancels it.
            using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(8));
            using var response = await _http.CreateClient(ClientName).PostAsJsonAsync($"{_baseUrl}/api/content/{contentId}/events", new { eventType = "download", visitor = _visitor }, cts.Token).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            // Every failure, including the timeout, is logged only at debug level and swallowed,
            // so reporting can never throw to its caller.
            _logger.LogDebug(ex, "Could not report the launcher download of content {ContentId}.", contentId);
        }
    }
}
