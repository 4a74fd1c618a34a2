namespace GalteNo.AppServices;

/// <summary>
/// How full a drive is, from its free space.
/// </summary>
public enum DiskLevel
{
    Ok,
    Low,
    Critical,
}
