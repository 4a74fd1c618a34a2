/*
 * Reads and upserts cached content details by id, and GetAsync may return null.
 */
using GalteNo.Domain.Content;

namespace GalteNo.Storage;

public interface IContentDetailCacheRepository
{
    Task<ContentDetail?> GetAsync(int id, CancellationToken cancellationToken = default);

    Task UpsertAsync(ContentDetail detail, CancellationToken cancellationToken = default);
}
