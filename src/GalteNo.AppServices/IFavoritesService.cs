namespace GalteNo.AppServices;

/// <summary>
/// The player's favourite games, mirrored to the site account.
/// </summary>
public interface IFavoritesService
{
    Task<bool> IsFavoriteAsync(int contentId, CancellationToken cancellationToken = default);

    /// <summary>The new state.</summary>
    Task<bool> ToggleFavoriteAsync(int contentId, CancellationToken cancellationToken = default);
}
