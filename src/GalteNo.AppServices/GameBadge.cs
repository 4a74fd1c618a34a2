namespace GalteNo.AppServices;

/// <summary>
/// The one state a game card shows, chosen by <see cref="MyGamesLogic"/>.
/// </summary>
public enum GameBadge
{
    None,
    Running,
    Installing,
    MissingFile,
    ReadyToInstall,
    External,
    Installed,
    DownloadedOnly,
    Downloading,
    InAccount,
}
