/*
 * Tracks favourite content ids: read them all as a set, test one, or switch one on or off.
 */
namespace GalteNo.Storage;

public interface IFavoriteRepository
{
    Task<IReadOnlySet<int>> GetAllContentIdsAsync(CancellationToken cancellationToken = default);

    Task<bool> IsFavoriteAsync(int contentId, CancellationToken cancellationToken = default);

    Task SetFavoriteAsync(int contentId, bool isFavorite, CancellationToken cancellationToken = default);
}
