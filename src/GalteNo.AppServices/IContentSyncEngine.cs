namespace GalteNo.AppServices;

/// <summary>
/// Fills the catalogue cache from the site feed.
/// </summary>
public interface IContentSyncEngine
{
}
