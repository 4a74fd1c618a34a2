/*
 * Declares the asynchronous calls that drive installation work. Operations are addressed by a
 * Guid, while content is addressed by an int id and sometimes a title. Most members report their
 * outcome through a Result or Result<string>.
 */
using GalteNo.Common.Results;
using GalteNo.Domain.Installation;

namespace GalteNo.AppServices;

public interface IGameLifecycleService
{
    /// <summary>
    /// Takes the whole InstallationOperation, not an id, unlike the retry, cancel and start calls.
    /// </summary>
    Task ResumeOperationAsync(InstallationOperation operation, CancellationToken cancellationToken = default);

    Task<IReadOnlyList<InstallationOperation>> GetOperationsAsync(CancellationToken cancellationToken = default);

    Task<Result> RetryAsync(Guid operationId, CancellationToken cancellationToken = default);

    Task<Result> RetryExecutableDiscoveryAsync(Guid operationId, CancellationToken cancellationToken = default);

    Task<Result> CancelAsync(Guid operationId, CancellationToken cancellationToken = default);

    Task<Result> StartInstallAsync(Guid operationId, CancellationToken cancellationToken = default);

    Task<Result<string>> GetDownloadDirectoryAsync(Guid operationId, CancellationToken cancellationToken = default);

    Task<Result> StartBackupInstallAsync(int contentId, string boxTitle, CancellationToken cancellationToken = default);

    Task<Result> InstallFromDownloadAsync(int contentId, string? installRoot = null, CancellationToken cancellationToken = default);

    Task<IReadOnlySet<string>> GetInstalledBoxKeysAsync(CancellationToken cancellationToken = default);

    Task<Result> VerifyDownloadAsync(int contentId, string boxTitle, CancellationToken cancellationToken = default);

    /// <summary>
    /// The default body returns null, so implementers without live progress text need not override
    /// it.
    /// </summary>
    string? GetLiveDetail(Guid operationId) => null;
}
