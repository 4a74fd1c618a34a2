namespace GalteNo.Domain.Library;

/// <summary>
/// The user's saved My Games library layout: which filter/sort/view is active.
/// </summary>
public sealed record MyGamesPreferences(
    string Filter,
    string Sort,
    string View)
{
    /// <summary>
    /// Used when nothing has been saved yet, so library layouts start from a fixed layout.
    /// </summary>
    public static MyGamesPreferences Default { get; } = new("All", "Recent", "Grid");
}
