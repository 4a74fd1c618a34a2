namespace GalteNo.AppServices;

/// <summary>Background sync of the content list and box catalog, so the library can offer install without the user first opening a thin site tab.</summary>
public interface ILightContentSyncService
{
    /// <summary>
    /// One sync pass; safe to run again, it only refreshes the local lists.
    /// </summary>
    Task RunAsync(CancellationToken cancellationToken = default);
}
