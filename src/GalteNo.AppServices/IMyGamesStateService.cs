using GalteNo.Domain.Library;

namespace GalteNo.AppServices;

/// <summary>
/// Local overlay over the My Games list: hidden games, collections, covers and card size.
/// </summary>
public interface IMyGamesStateService
{
    /// <summary>
    /// Whole local state; collections in it mirror the server copy until the next sync.
    /// </summary>
    Task<MyGamesState> GetAsync(CancellationToken cancellationToken = default);

    /// <summary>Hide/unhide one game (an explicit overlay bit), so the site can't silently resurrect it.</summary>
    Task SetHiddenAsync(int contentId, bool hidden, CancellationToken cancellationToken = default);

    /// <summary>
    /// Inserts or updates one collection by its id and raises CollectionsChanged.
    /// </summary>
    Task SaveCollectionAsync(CollectionDefinition collection, CancellationToken cancellationToken = default);

    /// <summary>Creates a manual collection - optionally seeded with the games the caller already has selected (the bulk-select flow) - and returns it so the caller can switch the active target to it.</summary>
    Task<CollectionDefinition> CreateManualCollectionAsync(
        string name, IEnumerable<int>? initialIds = null, CancellationToken cancellationToken = default);

    /// <summary>Adds games to a manual collection; everything already in it is skipped. Raises <see cref="CollectionsChanged"/> (as does the other collection mutators) so an open detail picker's checkboxes refresh.</summary>
    Task AddToCollectionAsync(string collectionId, IEnumerable<int> contentIds, CancellationToken cancellationToken = default);

    /// <summary>Removes games from a manual collection.</summary>
    Task RemoveFromCollectionAsync(string collectionId, IEnumerable<int> contentIds, CancellationToken cancellationToken = default);

    /// <summary>Renames a manual collection; auto ones go through their <see cref="CollectionDefinition.TitleOverride"/>.</summary>
    Task RenameCollectionAsync(string collectionId, string name, CancellationToken cancellationToken = default);

    /// <summary>Deletes a manual collection. Auto ones can only be hidden.</summary>
    Task DeleteCollectionAsync(string collectionId, CancellationToken cancellationToken = default);

    /// <summary>Raised after collections change, manual or from a server pull. Open pages re-render through this.</summary>
    event EventHandler CollectionsChanged;

    /// <summary>Replaces the mirrored server copy (live snapshot or undo restore); marks synced unless <paramref name="updatedAtUtc"/> is null.</summary>
    Task ReplaceCollectionsAsync(
        IReadOnlyList<CollectionDefinition> collections,
        DateTime? updatedAtUtc,
        string? owner,
        CancellationToken cancellationToken = default);

    /// <summary>After a confirmed push the unchanged client copy is the server's copy; just records it.</summary>
    Task MarkCollectionsSyncedAsync(DateTime? updatedAtUtc, string? owner, CancellationToken cancellationToken = default);

    /// <summary>
    /// Persists the card size the grid renders with.
    /// </summary>
    Task SetCardSizeAsync(string size, CancellationToken cancellationToken = default);

    /// <summary>Persists which collection the next detail-dialog entry focuses (an id, or null for none).</summary>
    Task SetActiveCollectionAsync(string? collectionId, CancellationToken cancellationToken = default);

    /// <summary>Sets (or clears, with a null path) a user-chosen cover image path on the local overlay.</summary>
    Task SetCustomCoverAsync(int contentId, string? path, CancellationToken cancellationToken = default);
}
