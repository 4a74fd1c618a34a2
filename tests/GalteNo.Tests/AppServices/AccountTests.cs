using GalteNo.AppServices;
using GalteNo.Domain.Account;
using GalteNo.Domain.Content;

namespace GalteNo.Tests.AppServices;

[Collection(Storage.StorageCollection.Name)]
public sealed class AccountTests
{
    private static DownloadBox Box(bool paid) => new() { Title = "Main", IsPurchaseRequired = paid, Links = [new() { Title = "p1", SizeMb = 1, Url = "http://old/p1" }] };

    private const string Boxes = """
        {"downloadBoxes":[{"title":"Main","isPurchaseRequired":true,"canDownload":CAN,"links":[{"title":"p1","sizeMb":700,"url":"http://fresh/p1"}]}]}
        """;

    [Fact]
    public async Task Entitlement_decides_free_granted_purchase_and_sign_in()
    {
        await using var app = await AppHost.StartAsync();
        var entitled = app.Get<IEntitledDownloadService>();

        var free = await entitled.ResolveAsync(9, Box(paid: false));
        var signedOut = await entitled.ResolveAsync(9, Box(paid: true));
        await app.SignInAsync();
        app.Site = _ => AppHost.Reply(200, Boxes.Replace("CAN", "true"));
        var granted = await entitled.ResolveAsync(9, Box(paid: true));
        app.Site = _ => AppHost.Reply(200, Boxes.Replace("CAN", "false"));
        var unpaid = await entitled.ResolveAsync(9, Box(paid: true));

        Assert.Equal((EntitlementOutcome.NotRequired, true), (free.Outcome, free.CanProceed));
        Assert.Equal((EntitlementOutcome.SignInRequired, false), (signedOut.Outcome, signedOut.CanProceed));
        Assert.Equal((EntitlementOutcome.Granted, true), (granted.Outcome, granted.CanProceed));
        Assert.Equal("http://fresh/p1", Assert.Single(granted.Box!.Links).Url);
        Assert.Contains(app.Requests, r => r.Line == "GET api/content/9");
        Assert.Equal((EntitlementOutcome.PurchaseRequired, false, null), (unpaid.Outcome, unpaid.CanProceed, unpaid.Box));
    }

    [Fact]
    public async Task A_refused_session_expires_and_its_token_is_not_taken_again()
    {
        await using var app = await AppHost.StartAsync();
        await app.SignInAsync();
        var session = app.Get<IAccountSessionService>();
        var token = session.Current!.Token;
        app.Site = _ => AppHost.Reply(401, "{}");

        var refused = await app.Get<IEntitledDownloadService>().ResolveAsync(9, Box(paid: true));
        var again = await app.Get<IEntitledDownloadService>().ResolveAsync(9, Box(paid: true));

        Assert.Equal(EntitlementOutcome.SessionExpired, refused.Outcome);
        Assert.Equal(EntitlementOutcome.SessionExpired, again.Outcome);
        Assert.Equal((AccountState.Expired, null), (session.State, session.Current));
        Assert.Equal("Account.TokenRejected", (await session.SignInAsync(token)).Error.Code);
        Assert.Equal("Account.TokenExpired", (await session.SignInAsync(AppHost.Token(DateTime.UtcNow.AddMinutes(-1)))).Error.Code);
    }
}
