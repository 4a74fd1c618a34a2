using GalteNo.Common.Results;

namespace GalteNo.Api;

/// <summary>Order of a game's shared translation versions, as the site sorts them.</summary>
public enum SharedTranslationSort
{
    Score,
    Updated,
    DownloadCount,
    LineCount,
    GlossaryCount
}

/// <summary>
/// The site's exchange of players' translations: list a game's shared versions, download one,
/// and upload the player's own. A revoked session on upload reads as "Sharing.Unauthorized".
/// </summary>
public interface ITranslationSharingClient
{
    Task<Result<IReadOnlyList<SharedTranslationInfo>>> ListAsync(
        int contentId, SharedTranslationSort sort, CancellationToken cancellationToken = default);

    Task<Result<SharedTranslationPackage>> DownloadAsync(int submissionId, CancellationToken cancellationToken = default);

    Task<Result> UploadAsync(
        string bearerToken,
        int contentId,
        string providerId,
        SharedTranslationPackage package,
        CancellationToken cancellationToken = default);
}
