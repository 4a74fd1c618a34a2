namespace GalteNo.AppServices;

/// <summary>
/// Health of one installed game, from <see cref="InstallHealthLogic"/>.
/// </summary>
public enum HealthStatus
{
    Healthy,
    NotInstalled,
    /// <summary>The install folder is there but the executable is not.</summary>
    HasPathIssue,
    /// <summary>The install folder is gone.</summary>
    FilesMissing,
}
