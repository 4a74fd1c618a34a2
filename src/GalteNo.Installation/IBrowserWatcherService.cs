/*
 * Internal watcher the install runner starts beside each installer and cancels afterwards.
 */
using Microsoft.Extensions.Logging;

namespace GalteNo.Installation;

internal interface IBrowserWatcherService
{
    Task WatchAsync(ILogger logger, CancellationToken cancellationToken);
}
