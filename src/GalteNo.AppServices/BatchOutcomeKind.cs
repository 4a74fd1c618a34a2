namespace GalteNo.AppServices;

/// <summary>
/// How one item of a batch ended.
/// </summary>
public enum BatchOutcomeKind
{
    Success,
    Failed,
    Cancelled,
}
