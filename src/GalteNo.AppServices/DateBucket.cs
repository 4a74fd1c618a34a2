namespace GalteNo.AppServices;

/// <summary>
/// Date group of a list item, relative to the user's today.
/// </summary>
public enum DateBucket
{
    Today,
    Yesterday,
    LastWeek,
    LastMonth,
    Older,
}
