namespace GalteNo.AppServices;

/// <summary>
/// What an attention item is about. Items of one severity are ordered by this order.
/// </summary>
public enum AttentionKind
{
    InstallFailed,
    ManualInstall,
    ExecutableMissing,
    ReadyToInstall,
    DownloadFailed,
    NewVersion,
    LowDisk,
}
