/*
 * Account states: SignedOut, SignedIn or Expired; SignedOut, value zero, is the default.
 */
namespace GalteNo.Domain.Account;

public enum AccountState
{
    SignedOut,
    SignedIn,
    Expired
}
