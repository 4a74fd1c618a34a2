namespace GalteNo.AppServices;

/// <summary>
/// What the account check decided for one download section.
/// </summary>
public enum EntitlementOutcome
{
    /// <summary>A free section: no account check is needed.</summary>
    NotRequired,
    /// <summary>The account owns the section; the fresh links are in the result.</summary>
    Granted,
    PurchaseRequired,
    SignInRequired,
    SessionExpired,
    Unavailable,
}
