using GalteNo.Common.Results;
using GalteNo.Domain.Content;

namespace GalteNo.Api;

/// <summary>
/// The site's public content feed (no sign-in): pages of summaries and single posts.
/// </summary>
public interface ILorvedexFeedApiClient
{
    Task<Result<ContentPage>> GetLatestPostsAsync(FeedQueryOptions options, CancellationToken cancellationToken = default);

    Task<Result<ContentDetail>> GetPostByIdAsync(int id, CancellationToken cancellationToken = default);
}
