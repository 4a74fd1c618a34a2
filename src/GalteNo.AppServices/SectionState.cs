namespace GalteNo.AppServices;

/// <summary>
/// Section lifecycle: Loading → Ready | Empty | Failed. Non-ready sections
/// render a state surface instead of shifting the layout.
/// </summary>
public enum SectionState
{
    /// <summary>
    /// Initial state until the first load finishes.
    /// </summary>
    Loading,
    Ready,
    /// <summary>
    /// Loaded fine but has no rows, unlike Failed.
    /// </summary>
    Empty,
    Failed,
}
