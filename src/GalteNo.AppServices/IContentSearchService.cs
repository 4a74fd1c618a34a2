namespace GalteNo.AppServices;

/// <summary>
/// The cached catalogue, newest first.
/// </summary>
public interface IContentSearchService
{
}
