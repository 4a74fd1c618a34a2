namespace GalteNo.AppServices;

/// <summary>
/// A repair offered for an unhealthy installed game.
/// </summary>
public enum HealthAction
{
    FindExecutable,
    ReinstallFromDownload,
    RemoveRecord,
}
