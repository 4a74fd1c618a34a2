/*
 * Reasons a play session ended: Exited or Reconciled; Exited is the default.
 */
namespace GalteNo.Domain.Playtime;

public enum PlaySessionEndReason
{
    Exited,

    Reconciled
}
