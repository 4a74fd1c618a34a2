namespace GalteNo.AppServices;

/// <summary>What the launcher knows of a game's translation set-up before a session starts.</summary>
public interface IGameTranslationProfileService
{
    /// <summary>True once the player has drawn a capture region for the game.</summary>
    Task<bool> HasSavedRegionAsync(int contentId, CancellationToken cancellationToken = default);
}
