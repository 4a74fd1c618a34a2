namespace GalteNo.AppServices;

/// <summary>
/// Self-update states; Available and Ready carry a release, Failed carries a message.
/// </summary>
public enum LauncherUpdateStatus
{
    Idle,
    Checking,
    UpToDate,
    Available,
    Downloading,
    /// <summary>
    /// Download staged; StartInstall can run the installer.
    /// </summary>
    Ready,
    Failed,
    /// <summary>
    /// The site serves the release feed to signed-in accounts only; Message says so.
    /// </summary>
    NoToken,
}
