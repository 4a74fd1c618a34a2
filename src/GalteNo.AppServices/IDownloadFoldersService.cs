using GalteNo.Common.Results;

namespace GalteNo.AppServices;

/// <summary>
/// The folders downloads go to, one of them primary.
/// </summary>
public interface IDownloadFoldersService
{
    Task<IReadOnlyList<DownloadFolderInfo>> GetAsync(CancellationToken cancellationToken = default);

    Task<Result> AddAsync(string path, CancellationToken cancellationToken = default);

    Task<Result> RemoveAsync(string path, CancellationToken cancellationToken = default);

    Task<Result> SetPrimaryAsync(string path, CancellationToken cancellationToken = default);
}
