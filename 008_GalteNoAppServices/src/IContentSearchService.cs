using GalteNo.Domain.Content;

namespace GalteNo.AppServices;

/// <summary>
/// The cached catalogue, newest first.
/// </summary>
public interface IContentSearchService
{
    Task<IReadOnlyList<ContentSummary>> GetLatestAsync(CancellationToken cancellationToken = default);
}
