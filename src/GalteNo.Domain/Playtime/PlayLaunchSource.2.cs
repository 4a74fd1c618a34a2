/*
 * Records how a game launch started and why its play session ended.
 */
namespace GalteNo.Domain.Playtime;

public enum PlayLaunchSource
{
    LibraryButton = 0,
    Translation = 1,
    Shortcut = 2
}

public enum PlaySessionEndReason
{
    Exited = 0,
    Reconciled = 1
}
