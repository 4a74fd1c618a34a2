/*
 * Fetches one content detail from the feed API and writes each successful result into the detail
 * cache before returning it. When the API call fails for any reason, the cached copy for that id
 * is returned as a success. The API's error comes back only when nothing is cached.
 */
using GalteNo.Api;
using GalteNo.Common.Results;
using GalteNo.Domain.Content;
using GalteNo.Storage;

namespace GalteNo.AppServices;

internal sealed class ContentDetailService : IContentDetailService
{
    private readonly ILorvedexFeedApiClient _apiClient;
    private readonly IContentDetailCacheRepository _cacheRepository;

    public ContentDetailService(
        ILorvedexFeedApiClient apiClient,
        IContentDetailCacheRepository cacheRepository)
    {
        _apiClient = apiClient;
        _cacheRepository = cacheRepository;
    }

    public async Task<Result<ContentDetail>> GetDetailAsync(int id, CancellationToken cancellationToken = default)
    {
        var apiResult = await _apiClient.GetPostByIdAsync(id, cancellationToken).ConfigureAwait(false);

        if (apiResult.IsSuccess)
        {
            // Refreshing the cache on every success is what gives the fallback below something to
            // return later.
            await _cacheRepository.UpsertAsync(apiResult.Value, cancellationToken).ConfigureAwait(false);

            return apiResult;
        }

        var cachedDetail = await _cacheRepository.GetAsync(id, cancellationToken).ConfigureAwait(false);

        // A cached copy comes back as a plain success, so callers cannot tell stale data from
        // fresh.
        return cachedDetail is null
            ? Result.Failure<ContentDetail>(apiResult.Error)
            : Result.Success(cachedDetail);
    }
}
