using GalteNo.Domain.Content;

namespace GalteNo.AppServices;

/// <summary>
/// Checks with the account that a paid section may be downloaded, and fetches its fresh links.
/// </summary>
public interface IEntitledDownloadService
{
    Task<EntitlementResult> ResolveAsync(int contentId, DownloadBox box, CancellationToken cancellationToken = default);
}
