namespace GalteNo.AppServices;

/// <summary>Cheap version probe for installed games. The detail fetch is what actually persists.</summary>
public interface IGameUpdateService
{
    /// <summary>Cached latest version per content, without any network.</summary>
    Task<IReadOnlyDictionary<int, string>> GetCachedLatestAsync(
        IEnumerable<int> contentIds, CancellationToken cancellationToken = default);

    /// <summary>Refreshes the given games; expired cache gets rechecked, fresh cache is skipped.</summary>
    Task<int> RefreshAsync(
        IEnumerable<int> contentIds, bool force = false, CancellationToken cancellationToken = default);
}
