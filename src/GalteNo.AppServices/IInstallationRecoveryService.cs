/*
 * One cancellable async recovery pass that returns nothing, so callers can only await its
 * completion.
 */
namespace GalteNo.AppServices;

public interface IInstallationRecoveryService
{
    Task RunAsync(CancellationToken cancellationToken = default);
}
