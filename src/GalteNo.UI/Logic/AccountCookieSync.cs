using GalteNo.Domain.Account;

namespace GalteNo.UI;

/// <summary>What keeping the site's session cookie and the launcher's account in step asks for.</summary>
public enum CookieSyncAction
{
    None,
    SignIn,
    SignOut,
    WriteCookie,
}

/// <summary>
/// The session-cookie rules: a cookie the launcher does not hold signs the launcher in with it; a
/// cookie seen this run and now gone means the site signed out; a launcher session the page has
/// never had is written to the page.
/// </summary>
public static class AccountCookieSync
{
    public static CookieSyncAction Decide(string? cookieValue, AccountSession? current, bool cookieSeenThisRun, DateTime nowUtc)
    {
        var session = current is not null && current.IsValidAt(nowUtc) ? current : null;
        if (!string.IsNullOrWhiteSpace(cookieValue))
        {
            return session is not null && string.Equals(session.Token, cookieValue.Trim(), StringComparison.Ordinal)
                ? CookieSyncAction.None
                : CookieSyncAction.SignIn;
        }

        if (session is null)
        {
            return CookieSyncAction.None;
        }

        return cookieSeenThisRun ? CookieSyncAction.SignOut : CookieSyncAction.WriteCookie;
    }
}
