namespace GalteNo.AppServices;

/// <summary>
/// Health state of one game together with the actions offered for it.
/// </summary>
public sealed record HealthReport(int ContentId, string Title, HealthStatus Status, IReadOnlyList<HealthAction> Actions)
{
    public bool IsHealthy => Status == HealthStatus.Healthy;
}

/// <summary>
/// Computes the <see cref="HealthStatus"/> and the set of <see cref="HealthAction"/>s for a single game,
/// given a small set of already-checked filesystem/registry facts. This method itself is pure and
/// unit-testable without touching the filesystem or the registry.
/// </summary>
public static class InstallHealthLogic
{
    /// <param name="isInstalled">whether the game is recorded as installed.</param>
    /// <param name="installFolderExists">the install folder exists.</param>
    /// <param name="executableExists">the game's executable exists on disk.</param>
    /// <param name="downloadFilesExist">downloaded archive files for the game were found.</param>
    public static (HealthStatus Status, IReadOnlyList<HealthAction> Actions) Evaluate(
        bool isInstalled,
        bool installFolderExists,
        bool executableExists,
        bool downloadFilesExist)
    {
        // Untracked games get no actions, whatever the disk facts say.
        if (!isInstalled)
        {
            return (HealthStatus.NotInstalled, Array.Empty<HealthAction>());
        }

        // Healthy requires both the folder and the executable. downloadFilesExist is not consulted
        // for a healthy game.
        if (installFolderExists && executableExists)
        {
            return (HealthStatus.Healthy, Array.Empty<HealthAction>());
        }

        // The order of actions is fixed: FindExecutable, then ReinstallFromDownload, then
        // RemoveRecord. RemoveRecord is always offered for an unhealthy installed game.
        List<HealthAction> actions = new();
        if (installFolderExists)
        {
            actions.Add(HealthAction.FindExecutable);
        }

        if (downloadFilesExist)
        {
            actions.Add(HealthAction.ReinstallFromDownload);
        }

        actions.Add(HealthAction.RemoveRecord);
        // If the folder exists but the executable does not, the status is HasPathIssue. If the
        // folder is missing, the status is FilesMissing even when downloads exist.
        HealthStatus status = installFolderExists ? HealthStatus.HasPathIssue : HealthStatus.FilesMissing;
        return (status, actions);
    }
}
