namespace GalteNo.AppServices;

/// <summary>
/// Whether the site answers. Unknown until the first probe.
/// </summary>
public enum ConnectivityState
{
    Unknown,
    Online,
    Offline,
}
