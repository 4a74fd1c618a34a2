using GalteNo.Domain.Content;
using GalteNo.Storage;

namespace GalteNo.AppServices;

/// <summary>
/// Reads only the cache, so results stay the same offline.
/// </summary>
internal sealed class ContentSearchService : IContentSearchService
{
    private readonly IContentCacheRepository _contentCacheRepository;

    public ContentSearchService(IContentCacheRepository contentCacheRepository)
    {
        _contentCacheRepository = contentCacheRepository;
    }

    // There is one data source by design: the local cache. Every byte shown in
    // the app comes from there, and the background sync is what keeps it
    // current. A second source that went straight to the API would show
    // different content to the same person depending on which call ran first,
    // and only when back-end and cache disagreed.
    public Task<IReadOnlyList<ContentSummary>> GetLatestAsync(
        CancellationToken cancellationToken = default) =>
        _contentCacheRepository.GetAllAsync(cancellationToken);
}
