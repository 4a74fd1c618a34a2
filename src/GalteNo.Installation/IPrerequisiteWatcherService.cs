using Microsoft.Extensions.Logging;

namespace GalteNo.Installation;

internal interface IPrerequisiteWatcherService
{
    Task WatchAsync(
        string extractedDirectory,
        string targetInstallDirectory,
        int? installerProcessId,
        ILogger logger,
        CancellationToken cancellationToken);
}
