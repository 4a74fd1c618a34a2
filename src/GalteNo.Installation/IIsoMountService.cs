/*
 * Mounts an ISO, yielding a string on success, and unmounts it by the same path.
 */
using GalteNo.Common.Results;

namespace GalteNo.Installation;

public interface IIsoMountService
{
    Task<Result<string>> MountAsync(string isoPath, CancellationToken cancellationToken = default);

    Task<Result> UnmountAsync(string isoPath, CancellationToken cancellationToken = default);
}
