namespace GalteNo.Storage;

using GalteNo.Domain.Installation;

// One unfinished install per (game, box): a second attempt updates that game's row.
public interface IInstallationOperationRepository
{
    /// <summary>
    /// The unfinished install for this game and box; null when there is none.
    /// </summary>
    Task<InstallationOperation?> GetByContentAndBoxAsync(int contentId, string boxTitle, CancellationToken cancellationToken = default);

    Task<IReadOnlyList<InstallationOperation>> GetAllAsync(CancellationToken cancellationToken = default);

    // Inserts or overwrites by Id.
    Task AddAsync(InstallationOperation operation, CancellationToken cancellationToken = default);

    // Throws when the row is missing.
    Task UpdateAsync(InstallationOperation operation, CancellationToken cancellationToken = default);

    /// <summary>
    /// Removes the operation row with this id.
    /// </summary>
    Task DeleteAsync(Guid id, CancellationToken cancellationToken = default);
}
