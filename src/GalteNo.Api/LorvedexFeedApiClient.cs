using System.Globalization;
using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using GalteNo.Api.Dto;
using GalteNo.Common.Results;
using GalteNo.Domain.Content;

namespace GalteNo.Api;

/// <summary>
/// Reads the content feed and maps it through <see cref="ContentFeedMapper"/>. Failures come back
/// as results, like the benchmark client: 404 as Api.NotFound, any other non-2xx as
/// Api.InvalidResponse with the status, transport errors as Api.Network.
/// </summary>
internal sealed class LorvedexFeedApiClient : ILorvedexFeedApiClient
{
    private readonly HttpClient _httpClient;

    public LorvedexFeedApiClient(HttpClient httpClient)
    {
        _httpClient = httpClient;
    }

    public Task<Result<ContentPage>> GetLatestPostsAsync(FeedQueryOptions options, CancellationToken cancellationToken = default)
    {
        var path = $"{SiteRoutes.FeedPosts}?page={options.Page}&limit={options.Limit}";
        if (options.ModifiedSince is { } since)
        {
            path += "&modifiedSince=" + since.UtcDateTime.ToString("s", CultureInfo.InvariantCulture);
        }

        return GetAsync<FeedPostListResponseDto, ContentPage>(path, ContentFeedMapper.ToDomain, cancellationToken);
    }

    public Task<Result<ContentDetail>> GetPostByIdAsync(int id, CancellationToken cancellationToken = default) =>
        GetAsync<FeedPostDto, ContentDetail>(SiteRoutes.FeedPost(id), ContentFeedMapper.ToDomain, cancellationToken);

    private async Task<Result<T>> GetAsync<TDto, T>(string path, Func<TDto, T> map, CancellationToken cancellationToken)
    {
        try
        {
            using var response = await _httpClient.GetAsync(path, cancellationToken).ConfigureAwait(false);
            if (response.StatusCode == HttpStatusCode.NotFound)
                return Result.Failure<T>(ApiErrors.NotFound(path));

            if (!response.IsSuccessStatusCode)
                return Result.Failure<T>(ApiErrors.InvalidResponse($"HTTP {(int)response.StatusCode}"));

            var dto = await response.Content.ReadFromJsonAsync<TDto>(cancellationToken).ConfigureAwait(false);
            return dto is null
                ? Result.Failure<T>(ApiErrors.InvalidResponse("empty body"))
                : Result.Success(map(dto));
        }
        catch (Exception exception) when (exception is HttpRequestException or TaskCanceledException)
        {
            return Result.Failure<T>(ApiErrors.Network(exception));
        }
        catch (JsonException)
        {
            return Result.Failure<T>(ApiErrors.InvalidResponse("malformed body"));
        }
    }
}
