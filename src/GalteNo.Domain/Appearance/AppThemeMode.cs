/*
 * Theme modes: System, Light and Dark; System, value zero, is the default.
 */
namespace GalteNo.Domain.Appearance;

public enum AppThemeMode
{
    System,
    Light,
    Dark
}
