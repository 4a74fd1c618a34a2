using GalteNo.Common.Results;

namespace GalteNo.AppServices;

/// <summary>
/// The first start: choosing the publisher.
/// </summary>
public interface IFirstRunService
{
    bool IsConfigured { get; }

    Task<Result> CompleteFirstRunAsync(int publisherId, CancellationToken cancellationToken = default);
}
