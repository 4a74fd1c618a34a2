namespace GalteNo.AppServices;

/// <summary>
/// Pure rules for grouping the library and install lists by date, and for mapping a
/// status filter onto the states the list can hold.
/// </summary>
public static class ListGroupingLogic
{
    /// <summary>Where an item falls, relative to now. Local dates, so "today" is the user's today.</summary>
    public static DateBucket BucketOf(DateTime whenUtc, DateTime nowLocal)
    {
        // Counts calendar days, not elapsed hours. For instance, 23:59 yesterday and 00:01 today
        // are one day apart, so that item lands in Yesterday.
        var days = (nowLocal.Date - whenUtc.ToLocalTime().Date).Days;

        return days switch
        {
            <= 0 => DateBucket.Today,
            1 => DateBucket.Yesterday,
            <= 7 => DateBucket.LastWeek,
            <= 30 => DateBucket.LastMonth,
            _ => DateBucket.Older
        };
    }

    public static string Label(DateBucket bucket) => bucket switch
    {
        DateBucket.Today => "امروز",
        DateBucket.Yesterday => "دیروز",
        DateBucket.LastWeek => "هفته‌ی گذشته",
        DateBucket.LastMonth => "ماه گذشته",
        _ => "قدیمی‌تر"
    };

    /// <summary>
    /// A pending manual installation and a cancellation are both filed as failed here, so they show
    /// under the Failed filter.
    /// </summary>
    private static readonly HashSet<string> FailedStates = new(StringComparer.Ordinal)
    {
        "MissingPart", "ArchiveInvalid", "InsufficientDiskSpace", "ExtractionFailed",
        "InstallerNotFound", "MountFailed", "InstallationFailed", "ExecutableNotFound",
        "ManualInstallationPending", "Cancelled"
    };

    public static bool IsFailedState(string state) => FailedStates.Contains(state);

    /// <summary>
    /// InProgress covers every state that is neither Installed nor failed, including states this
    /// set does not list. Any other filter value matches all states.
    /// </summary>
    public static bool Matches(InstallFilter filter, string state) => filter switch
    {
        InstallFilter.Succeeded => state == "Installed",
        InstallFilter.Failed => IsFailedState(state),
        InstallFilter.InProgress => state != "Installed" && !IsFailedState(state),
        _ => true
    };
}
