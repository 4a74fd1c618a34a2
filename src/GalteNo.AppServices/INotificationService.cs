namespace GalteNo.AppServices;

/// <summary>
/// Publishes native-shell notifications (download/install/launch outcomes) into the shell's
/// notification center. Every call is fire-and-forget and never throws: a notification
/// problem must not break the package work that triggered it.
/// </summary>
public interface INotificationService
{
    /// <summary>
    /// Passing a contentId lets the notification link back to that game.
    /// </summary>
    void ShowDownloadComplete(string contentTitle, string partTitle, int? contentId = null);
    void ShowDownloadError(string contentTitle, string partTitle, string errorMessage);
    void ShowInstallComplete(string contentTitle, int? contentId = null);
    /// <summary>
    /// The operationId ties the error to the failed install operation.
    /// </summary>
    void ShowInstallError(string contentTitle, string errorMessage, int? contentId = null, Guid? operationId = null);
    void ShowLaunchError(string contentTitle, string errorMessage);
    void ShowInfo(string title, string message);
    void ShowUninstallComplete(string contentTitle);
    void ShowUninstallError(string contentTitle, string errorMessage);
    /// <summary>
    /// Shown when removal needs administrator rights the launcher does not have.
    /// </summary>
    void ShowUninstallElevationRequired(string contentTitle);
    void ShowGameUpdateAvailable(string contentTitle, int contentId, string latestBoxTitle);
    /// <summary>
    /// Count is how many downloads the schedule paused or resumed in one step.
    /// </summary>
    void ShowDownloadsPausedBySchedule(int count);
    void ShowDownloadsResumedBySchedule(int count);
}
