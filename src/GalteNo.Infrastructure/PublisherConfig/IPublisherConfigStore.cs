namespace GalteNo.Infrastructure.PublisherConfig;

/// <summary>
/// Persists a publisher id to the per-user override file.
/// </summary>
public interface IPublisherConfigStore
{
    /// <summary>Writes publisher id to the user override file under LocalAppData.</summary>
    Task SavePublisherIdAsync(int publisherId, CancellationToken cancellationToken = default);
}
