using GalteNo.Domain.Downloads;

namespace GalteNo.AppServices;

/// <summary>
/// Rules over the download tasks grouped into boxes by content id and box title.
/// </summary>
internal static class LibraryBoxRules
{
    /// <summary>
    /// The tasks of every box the library still owns - all complete, every grouping.
    /// </summary>
    public static List<DownloadTaskInfo> CompleteBoxTasks(IEnumerable<DownloadTaskInfo> tasks) =>
        tasks
            .GroupBy(t => (t.ContentId, t.BoxTitle))
            .Where(box => box.All(t => t.Status == "Complete"))
            .SelectMany(box => box)
            .ToList();
}
