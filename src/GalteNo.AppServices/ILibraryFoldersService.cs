/*
 * Manages library folders, each named by its path. Adding, removing and choosing the primary
 * folder each return a Result, so a rejected path reports a failure rather than data.
 */
using GalteNo.Common.Results;

namespace GalteNo.AppServices;

public interface ILibraryFoldersService
{
    Task<IReadOnlyList<LibraryFolderInfo>> GetAsync(CancellationToken cancellationToken = default);
    Task<Result> AddAsync(string path, CancellationToken cancellationToken = default);
    Task<Result> RemoveAsync(string path, CancellationToken cancellationToken = default);
    Task<Result> SetPrimaryAsync(string path, CancellationToken cancellationToken = default);
}
