using GalteNo.Common.Results;

namespace GalteNo.AppServices;

/// <summary>
/// Keeps the player's game collections in step with the site account.
/// </summary>
public interface ICollectionsSyncService
{
    /// <summary>Raised after collections were taken from the site.</summary>
    event EventHandler? Pulled;

    void Start();

    Task<Result> SyncAsync(CancellationToken cancellationToken = default);
}
