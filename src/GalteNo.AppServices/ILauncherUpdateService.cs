namespace GalteNo.AppServices;

/// <summary>
/// Self-update of the launcher: check, staged download, then hand off to the installer.
/// </summary>
public interface ILauncherUpdateService
{
    string CurrentVersion { get; }
    /// <summary>
    /// Moves through LauncherUpdateStatus; Available, Progress and Message belong to the current
    /// status.
    /// </summary>
    LauncherUpdateStatus Status { get; }
    LauncherRelease? Available { get; }
    /// <summary>
    /// Download progress, only meaningful while Status is Downloading.
    /// </summary>
    double Progress { get; }
    string? Message { get; }
    /// <summary>
    /// Null until the first check has completed.
    /// </summary>
    DateTime? LastCheckedUtc { get; }

    /// <summary>
    /// Whether the launcher checks for updates on its own, on start and on an interval.
    /// </summary>
    bool AutoCheck { get; }

    /// <summary>
    /// Whether the "stable" channel also considers betas. Off, a beta is invisible even
    /// if it's the newest thing there is.
    /// </summary>
    bool IncludeBeta { get; }

    /// <summary>
    /// Size of the staged download, for the banner. Zero means "unknown" - an old
    /// server that doesn't send a size, or a fallback to the full installer - not
    /// "nothing".
    /// </summary>
    long DownloadSize { get; }

    /// <summary>
    /// Whether <see cref="DownloadSize"/> is a download over a copy the user already has,
    /// rather than a full install. Drives the word next to the number.
    /// </summary>
    bool DownloadIsDelta { get; }

    /// <summary>
    /// Tells the service the launcher came up, before Start kicks off the first check.
    /// </summary>
    void ReportStarted();

    /// <summary>
    /// Raised on any change of status, progress or settings, so the banner re-renders.
    /// </summary>
    event EventHandler Changed;

    /// <summary>
    /// Kicks off the first automatic check in the background.
    /// </summary>
    void Start();

    /// <summary>Whether betas come down the "stable" channel. Saved immediately.</summary>
    Task SetIncludeBetaAsync(bool enabled);

    /// <summary>Whether the launcher checks for updates on its own. Saved immediately.</summary>
    Task SetAutoCheckAsync(bool enabled);

    /// <summary>
    /// A manual check runs even when AutoCheck is off, and may report its outcome to the user.
    /// </summary>
    Task CheckAsync(bool manual, CancellationToken cancellationToken = default);
    /// <summary>
    /// Stages the Available release; DownloadSize and DownloadIsDelta describe it.
    /// </summary>
    Task DownloadAsync(CancellationToken cancellationToken = default);

    /// <summary>Runs the installer; null once it started, else why it could not.</summary>
    string? StartInstall();
}
