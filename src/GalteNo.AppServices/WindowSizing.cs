namespace GalteNo.AppServices;

/// <summary>
/// The usability floor for the host window.
///
/// <para>The minimum is a share of the work area, never below <see cref="FloorWidth"/> × <see cref="FloorHeight"/>
/// unless the work area itself is smaller.</para>
///
/// <para>Kept free of UI types so the rule is tested without a window: the host only asks the platform for the size of
/// its primary display and applies whatever this returns.</para>
/// </summary>
public static class WindowSizing
{
    /// <summary>The share of the work area the minimum takes.</summary>
    public const double MinimumFraction = 0.65;

    /// <summary>The narrowest minimum width.</summary>
    public const double FloorWidth = 800;

    /// <summary>The shortest minimum height.</summary>
    public const double FloorHeight = 520;

    /// <summary>
    /// The minimum size for a work area, in the platform's own units.
    ///
    /// <para>The floor is clamped to the work area itself, so a small display gets a window that simply fills it rather
    /// than one that is bigger than the display it is on. A non-positive work area yields the floor.</para>
    /// </summary>
    public static (double Width, double Height) MinimumFor(double workAreaWidth, double workAreaHeight)
    {
        // Width and height are each checked; either one non-positive returns the full floor.
        if (workAreaWidth <= 0 || workAreaHeight <= 0)
        {
            return (FloorWidth, FloorHeight);
        }

        // Example: a 1920 wide area gives round(1248) = 1248; a 1000 wide area gives max(800, 650)
        // = 800; a 700 wide area is clamped to 700.
        var width = Math.Min(workAreaWidth, Math.Max(FloorWidth, Math.Round(workAreaWidth * MinimumFraction)));
        var height = Math.Min(workAreaHeight, Math.Max(FloorHeight, Math.Round(workAreaHeight * MinimumFraction)));
        return (width, height);
    }
}
