/*
 * Ways a play session can start; LibraryButton, value zero, is the default.
 */
namespace GalteNo.Domain.Playtime;

public enum PlayLaunchSource
{
    LibraryButton,

    Translation,

    Shortcut
}
