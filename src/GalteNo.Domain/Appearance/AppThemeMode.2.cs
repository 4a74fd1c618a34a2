/*
 * Theme choices for the app; System, value zero, is the default.
 */
namespace GalteNo.Domain.Appearance;

public enum AppThemeMode
{
    System = 0,
    Light = 1,
    Dark = 2
}
