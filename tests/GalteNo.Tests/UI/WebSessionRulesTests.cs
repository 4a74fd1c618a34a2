/*
 * Checks AccountCookieSync.Decide, which compares the site's session cookie with the launcher's
 * account session at a given time and picks sign-in, sign-out, a cookie write or nothing.
 */
using GalteNo.Domain.Account;
using GalteNo.UI;

namespace GalteNo.Tests.UI;

/// <summary>Keeping the site's session cookie and the launcher's account in step (the store pages).</summary>
public sealed class WebSessionRulesTests
{
    private static readonly DateTime Now = new(2026, 5, 1, 12, 0, 0, DateTimeKind.Utc);
    private static readonly AccountSession Session = new("token-a", 7, "09120000000", Now.AddHours(1));

    [Fact]
    public void A_cookie_the_launcher_does_not_hold_signs_it_in()
    {
        // A different token leads to sign-in, and so does the same token once its session expires
        // exactly at now; an expiry equal to now counts as expired.
        Assert.Equal(CookieSyncAction.SignIn, AccountCookieSync.Decide("token-b", Session, false, Now));
        Assert.Equal(CookieSyncAction.SignIn, AccountCookieSync.Decide("token-a", Session with { ExpiresAtUtc = Now }, false, Now));
        // The spaces around the cookie's token are ignored, so a token that matches the live
        // session needs no action.
        Assert.Equal(CookieSyncAction.None, AccountCookieSync.Decide(" token-a ", Session, true, Now));
    }

    [Fact]
    public void Without_a_cookie_the_session_is_written_unless_the_site_dropped_it_this_run()
    {
        // With no cookie and a live session, the session is written to the cookie. With the third
        // flag set, which the test name calls the site dropping the cookie this run, an empty
        // cookie signs the launcher out instead. With neither cookie nor session, nothing happens.
        Assert.Equal(CookieSyncAction.WriteCookie, AccountCookieSync.Decide(null, Session, false, Now));
        Assert.Equal(CookieSyncAction.SignOut, AccountCookieSync.Decide("", Session, true, Now));
        Assert.Equal(CookieSyncAction.None, AccountCookieSync.Decide(null, null, true, Now));
    }
}
