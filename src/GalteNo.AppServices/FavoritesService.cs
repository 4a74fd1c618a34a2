using GalteNo.AppServices.Messages;
using GalteNo.Storage;

namespace GalteNo.AppServices;

/// <summary>
/// Favorites are stored in the local Storage layer. Each toggle publishes a
/// <see cref="FavoriteChangedMessage"/> so any view currently showing the
/// item's state can refresh without re-querying storage.
/// </summary>
internal sealed class FavoritesService : IFavoritesService
{
    private readonly IFavoriteRepository _repository;
    private readonly IAppMessenger _messenger;
    private readonly ISiteLibraryService _site;

    public FavoritesService(IFavoriteRepository repository, IAppMessenger messenger, ISiteLibraryService site)
    {
        _repository = repository;
        _messenger = messenger;
        _site = site;
    }

    public Task<bool> IsFavoriteAsync(int contentId, CancellationToken cancellationToken = default)
        => _repository.IsFavoriteAsync(contentId, cancellationToken);

    /// <summary>
    /// Toggle reads then writes with no lock, so two concurrent toggles on one item can both read
    /// the same state and end in the same value.
    /// </summary>
    public async Task<bool> ToggleFavoriteAsync(int contentId, CancellationToken cancellationToken = default)
    {
        bool current = await _repository.IsFavoriteAsync(contentId, cancellationToken).ConfigureAwait(false);
        bool newState = !current;

        // Local write comes first so the message and the site mirror never report a state storage
        // lacks; a failed write throws before either runs.
        await _repository.SetFavoriteAsync(contentId, newState, cancellationToken).ConfigureAwait(false);
        _messenger.Publish(new FavoriteChangedMessage(contentId, newState));

        // Best-effort mirror to the site so the favorite follows the user
        // across devices.
        // Fire-and-forget with CancellationToken.None — the caller's token
        // would otherwise tear the request down the moment the toggle returns.
        _ = Task.Run(
            () => _site.MirrorFavoriteAsync(contentId, newState, default),
            CancellationToken.None);
        return newState;
    }

    public Task<IReadOnlySet<int>> GetAllFavoriteIdsAsync(CancellationToken cancellationToken = default)
        => _repository.GetAllContentIdsAsync(cancellationToken);
}
