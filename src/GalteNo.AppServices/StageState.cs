namespace GalteNo.AppServices;

/// <summary>
/// Row/card progress-stage vocabulary: Pending → Current → Done | Failed.
/// </summary>
public enum StageState
{
    /// <summary>
    /// Stage not reached yet.
    /// </summary>
    Pending,
    Current,
    Done,
    /// <summary>
    /// Terminal, like Done; a failed stage does not advance.
    /// </summary>
    Failed,
}
