/*
 * Stores download tasks: add one, list all, update one and delete one by Guid.
 */
using GalteNo.Domain.Downloads;

namespace GalteNo.Storage;

public interface IDownloadTaskRepository
{
    Task AddAsync(DownloadTaskInfo task, CancellationToken cancellationToken = default);

    Task<IReadOnlyList<DownloadTaskInfo>> GetAllAsync(CancellationToken cancellationToken = default);

    /// <summary>
    /// UpdateAsync takes the whole task rather than a single changed field.
    /// </summary>
    Task UpdateAsync(DownloadTaskInfo task, CancellationToken cancellationToken = default);

    Task DeleteAsync(Guid taskId, CancellationToken cancellationToken = default);
}
