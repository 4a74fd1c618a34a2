namespace GalteNo.AppServices;

/// <summary>
/// Sort orders for the My Games list.
/// </summary>
public enum MyGamesSort
{
    /// <summary>
    /// Order by when the game was added to the list.
    /// </summary>
    Recent,
    Title,
    Size,
    LastPlayed,
    MostPlayed,
    InstallDate,
    ReleaseDate,

    /// <summary>Combined from last played + recent download + install record time.</summary>
    RecentActivity,
}
