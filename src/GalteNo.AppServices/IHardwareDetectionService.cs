/*
 * Detects the local hardware; the Result can carry a failure instead of data.
 */
using GalteNo.Common.Results;

namespace GalteNo.AppServices;

public interface IHardwareDetectionService
{
    Task<Result<DetectedHardware>> DetectAsync(CancellationToken cancellationToken = default);
}
