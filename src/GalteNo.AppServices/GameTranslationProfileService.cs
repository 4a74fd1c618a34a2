/*
 * Answers whether a game has a saved capture region or saved areas; with no profile, both checks
 * see null, so the answer is false.
 */
using GalteNo.Storage;

namespace GalteNo.AppServices;

internal sealed class GameTranslationProfileService(IGameTranslationProfileRepository profiles) : IGameTranslationProfileService
{
    public async Task<bool> HasSavedRegionAsync(int contentId, CancellationToken cancellationToken = default)
    {
        var profile = await profiles.GetByContentIdAsync(contentId, cancellationToken).ConfigureAwait(false);
        return profile?.CaptureRegion is not null || profile?.Areas is not null;
    }
}
