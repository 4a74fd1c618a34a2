using GalteNo.Common.Results;

namespace GalteNo.AppServices;

/// <summary>Uploads closed local play sessions to the site.</summary>
public interface IPlaytimeSyncService
{
    /// <summary>
    /// Begins background uploads; SyncAsync runs a single pass on demand.
    /// </summary>
    void Start();

    /// <summary>
    /// Only closed sessions are uploaded; an open session waits until its process exits.
    /// </summary>
    Task<Result> SyncAsync(CancellationToken cancellationToken = default);
}
