/*
 * Runs the sign-in, badge and profile services on a full AppHost and checks that they act on the
 * site's answers.
 */
using GalteNo.AppServices;
using GalteNo.Domain.Account;

namespace GalteNo.Tests.AppServices;

/// <summary>
/// AppHost changes the process-wide XDG_DATA_HOME, so the tests that use it share one xUnit
/// collection and run one at a time.
/// </summary>
[Collection(Storage.StorageCollection.Name)]
public sealed class AccountServiceTests
{
    [Fact]
    public async Task Password_sign_in_opens_a_session_from_the_sites_answer()
    {
        await using var app = await AppHost.StartAsync();
        var token = AppHost.Token(DateTime.UtcNow.AddDays(1));
        // The $$ raw string keeps the JSON braces literal while the token is interpolated. The
        // token expires a day ahead, so the session accepts it.
        app.Site = _ => AppHost.Reply(200, $$"""{"token":"{{token}}","userId":7}""");

        var signedIn = await app.Get<IAccountSignInService>().SignInWithPasswordAsync("09120000000", "secret");

        Assert.True(signedIn.IsSuccess);
        Assert.Equal(AccountState.SignedIn, app.Get<IAccountSessionService>().State);
        var request = Assert.Single(app.Requests, r => r.Line == "POST api/auth/login");
        Assert.Equal("""{"mobile":"09120000000","password":"secret"}""", request.Body);
    }

    [Fact]
    public async Task Badges_and_profile_follow_the_site_while_signed_in()
    {
        await using var app = await AppHost.StartAsync();
        // Requests ending in unread-count get a count of 4, and every other request gets the
        // profile body.
        app.Site = request => request.RequestUri!.AbsolutePath.EndsWith("unread-count")
            ? AppHost.Reply(200, """{"count":4}""")
            : AppHost.Reply(200, """{"displayName":"Ada","avatarUrl":"https://site.test/a.png","mobile":"09120000000"}""");
        var badges = app.Get<IAccountBadgesService>();
        var profile = app.Get<IAccountProfileService>();

        await app.SignInAsync();
        await badges.RefreshAsync();
        await profile.RefreshAsync();

        Assert.Equal(4, badges.UnreadNotifications);
        Assert.Equal("Ada", profile.Current!.DisplayName);
        // A refreshed profile is also stored as the last known profile in app config.
        Assert.Equal("Ada", (await app.Get<GalteNo.Storage.IAppConfigRepository>().GetLastProfileAsync()).Name);

        await app.Get<IAccountSessionService>().SignOutAsync();
        // Sign-out clears the badge count and profile in the background, so the test polls instead
        // of asserting at once.
        await AppHost.WaitUntilAsync(() => badges.UnreadNotifications == 0 && profile.Current is null);
    }
}
