/*
 * Launches library games either plainly or through the translator. Both paths report a failure as
 * a launch-error notification carrying the game title and the error message, then return false.
 * True comes back only when the underlying start succeeded. Translated play first checks the
 * feature flag and session status. It then asks the guidance dialog to confirm, flagging a
 * first-time launch when the game has no saved region.
 */
using GalteNo.AppServices;
using GalteNo.Domain.Playtime;

namespace GalteNo.UI.Services;

internal sealed class GameLaunchActions : IGameLaunchActions
{
    private readonly ITranslatorFeature _feature;
    private readonly ILibraryService _library;
    private readonly ITranslationSessionService _translation;
    private readonly ITranslationGuidanceDialogService _guidance;
    private readonly IGameTranslationProfileService _profiles;
    private readonly INotificationService _notifications;

    public GameLaunchActions(
        ILibraryService library,
        ITranslationSessionService translation,
        ITranslationGuidanceDialogService guidance,
        IGameTranslationProfileService profiles,
        INotificationService notifications,
        ITranslatorFeature feature)
    {
        _feature = feature;
        _library = library;
        _translation = translation;
        _guidance = guidance;
        _profiles = profiles;
        _notifications = notifications;
    }

    public bool IsTranslatorEnabled => _feature.IsEnabled;

    /// <summary>False whenever the translator is disabled or a session is already under way.</summary>
    public bool CanPlayTranslated => _feature.IsEnabled &&
                                     _translation.Status is TranslationSessionStatus.Idle
                                         or TranslationSessionStatus.Failed;

    public async Task<bool> PlayAsync(int contentId, string title)
    {
        var result = await _library.PlayAsync(contentId, PlayLaunchSource.LibraryButton).ConfigureAwait(true);
        if (result.IsFailure)
        {
            _notifications.ShowLaunchError(title, result.Error.Message);
            return false;
        }

        return true;
    }

    public async Task<bool> PlayTranslatedAsync(int contentId, string title)
    {
        // Re-checked here, so a call made while the translator is off or a session is not Idle or
        // Failed returns false without prompting. Failed counts as ready, so a failed session can
        // be retried.
        if (!CanPlayTranslated)
        {
            return false;
        }

        // A game with no saved region is treated as a first-time translated launch for the
        // guidance dialog.
        var firstTime = !await _profiles.HasSavedRegionAsync(contentId).ConfigureAwait(true);
        // Declining the guidance returns false without starting a session or showing any
        // notification.
        if (!await _guidance.ConfirmAsync(title, firstTime).ConfigureAwait(true))
        {
            return false;
        }

        var result = await _translation.StartAsync(contentId).ConfigureAwait(true);
        if (result.IsFailure)
        {
            _notifications.ShowLaunchError(title, result.Error.Message);
            return false;
        }

        return true;
    }
}
