namespace GalteNo.Domain.Translation;

/// <summary>
/// Whether a game's translation profile is in use: Applied for an enabled profile.
/// </summary>
public enum TranslationProfileStatus
{
    NotApplied = 0,
    Applied = 1
}
