/*
 * Checks that the tickets page asks the site for tickets only after sign-in, sends the session
 * token with that request, and maps each ticket's status to a display text.
 */
using GalteNo.Api;
using GalteNo.AppServices;
using GalteNo.Tests.AppServices;
using GalteNo.UI.ViewModels;

namespace GalteNo.Tests.UI;

[Collection(Storage.StorageCollection.Name)]
public sealed class TicketsTests
{
    [Fact]
    public async Task Tickets_are_listed_for_the_signed_in_account_only()
    {
        await using var app = await AppHost.StartAsync();
        // The reply gives one status as a number and the other as a name, and both are mapped to
        // display texts.
        app.Site = _ => AppHost.Reply(200, """
            [{"id":1,"subject":"Crash","status":2,"createdAtUtc":"2024-05-01T08:00:00Z"},
             {"id":2,"subject":"Refund","status":"Open","createdAtUtc":"2024-05-03T08:00:00Z"}]
            """);
        var page = new TicketsViewModel(app.Get<IAccountSessionService>(), app.Get<IPublicAccountApiClient>());

        await page.LoadAsync();
        // Signed out, the page shows a message and sends no GET api/tickets request.
        Assert.Equal("برای دیدن تیکت‌ها وارد شوید.", page.Message);
        Assert.DoesNotContain(app.Requests, r => r.Line == "GET api/tickets");

        await app.SignInAsync();
        await page.LoadAsync();
        Assert.Equal([("Crash", "منتظر پاسخ شما"), ("Refund", "باز")], page.Tickets.Select(t => (t.Subject, t.StatusText)));
        Assert.Equal(string.Empty, page.Message);
        // The request carries a cookie that ends with the current session's token.
        Assert.Contains(app.Requests, r => r.Line == "GET api/tickets" && r.Cookie!.EndsWith(app.Get<IAccountSessionService>().Current!.Token));
    }
}
