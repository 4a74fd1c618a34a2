namespace GalteNo.AppServices;

/// <summary>
/// Tells the site that a download started, for its counters.
/// </summary>
public interface IDownloadStatsReporter
{
    Task ReportDownloadStartedAsync(int contentId);
}
