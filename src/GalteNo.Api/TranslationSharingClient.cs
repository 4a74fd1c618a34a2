using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using GalteNo.Common.Results;

namespace GalteNo.Api;

/// <summary>
/// Translation sharing over the site's routes. The upload carries the session cookie like the
/// account client's calls; a 401 becomes "Sharing.Unauthorized", any other refusal keeps the
/// server's own text under "Sharing.Failed".
/// </summary>
internal sealed class TranslationSharingClient : ITranslationSharingClient
{
    private readonly HttpClient _httpClient;

    public TranslationSharingClient(HttpClient httpClient)
    {
        _httpClient = httpClient;
    }

    public async Task<Result<IReadOnlyList<SharedTranslationInfo>>> ListAsync(
        int contentId, SharedTranslationSort sort, CancellationToken cancellationToken = default)
    {
        var path = $"{SiteRoutes.SharedTranslations(contentId)}?sort={JsonNamingPolicy.CamelCase.ConvertName(sort.ToString())}";
        var list = await GetAsync<List<SharedTranslationInfo>>(path, cancellationToken).ConfigureAwait(false);
        return list.IsSuccess
            ? Result.Success<IReadOnlyList<SharedTranslationInfo>>(list.Value)
            : Result.Failure<IReadOnlyList<SharedTranslationInfo>>(list.Error);
    }

    public async Task<Result<SharedTranslationPackage>> DownloadAsync(int submissionId, CancellationToken cancellationToken = default)
    {
        var package = await GetAsync<SharedTranslationPackage>(SiteRoutes.SharedTranslation(submissionId), cancellationToken).ConfigureAwait(false);
        // A package without lines or glossary reads as empty lists, so the taker can enumerate both.
        return package.IsSuccess
            ? Result.Success(new SharedTranslationPackage(package.Value.Lines ?? [], package.Value.Glossary ?? [], package.Value.Atmosphere))
            : package;
    }

    public async Task<Result> UploadAsync(
        string bearerToken,
        int contentId,
        string providerId,
        SharedTranslationPackage package,
        CancellationToken cancellationToken = default)
    {
        try
        {
            using var request = new HttpRequestMessage(HttpMethod.Post, SiteRoutes.SharedTranslations(contentId))
            {
                Content = JsonContent.Create(
                    new { providerId, lines = package.Lines, glossary = package.Glossary, atmosphere = package.Atmosphere },
                    options: PublicAccountApiClient.Json)
            };
            request.Headers.Add("Cookie", $"{PublicAccountApiClient.SessionCookieName}={bearerToken}");
            using var response = await _httpClient.SendAsync(request, cancellationToken).ConfigureAwait(false);
            return response.IsSuccessStatusCode
                ? Result.Success()
                : Result.Failure(await RefusalAsync(response, cancellationToken).ConfigureAwait(false));
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException)
        {
            return Result.Failure(ApiErrors.Network(ex));
        }
    }

    private async Task<Result<T>> GetAsync<T>(string path, CancellationToken cancellationToken) where T : class
    {
        try
        {
            using var response = await _httpClient.GetAsync(path, cancellationToken).ConfigureAwait(false);
            if (!response.IsSuccessStatusCode)
                return Result.Failure<T>(await RefusalAsync(response, cancellationToken).ConfigureAwait(false));

            var body = await response.Content.ReadFromJsonAsync<T>(PublicAccountApiClient.Json, cancellationToken).ConfigureAwait(false);
            return body is null
                ? Result.Failure<T>(ApiErrors.InvalidResponse("empty body"))
                : Result.Success(body);
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException)
        {
            return Result.Failure<T>(ApiErrors.Network(ex));
        }
        catch (JsonException)
        {
            return Result.Failure<T>(ApiErrors.InvalidResponse("malformed body"));
        }
    }

    private static async Task<Error> RefusalAsync(HttpResponseMessage response, CancellationToken cancellationToken) =>
        response.StatusCode == HttpStatusCode.Unauthorized
            ? new Error("Sharing.Unauthorized", "نشست شما پایان یافته است. دوباره وارد شوید.")
            : await PublicAccountApiClient.ServerErrorAsync(response, "Sharing.Failed", cancellationToken).ConfigureAwait(false);
}
