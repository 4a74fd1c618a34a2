namespace GalteNo.AppServices;

/// <summary>
/// The theme actually shown: the mode, or the system's choice when the mode follows the system.
/// </summary>
public enum EffectiveTheme
{
    Light,
    Dark,
}
