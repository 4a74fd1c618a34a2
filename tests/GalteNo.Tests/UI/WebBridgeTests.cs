/*
 * Sends two start-download bridge messages to the web shell view model, with real services and a
 * local file server, and checks that only the content the account owns is queued. The faked site
 * answers content requests with a sold box, and answers box requests with canDownload true only
 * for paths ending in 42. The hardware comparison dialog is answered by ConfirmIn, so the owned
 * download goes to a chosen folder with no user input. The refused content raises an error
 * notification that carries the purchase message.
 */
using GalteNo.AppServices;
using GalteNo.Domain.Notifications;
using GalteNo.Installation;
using GalteNo.Tests.AppServices;
using GalteNo.Tests.Download;
using GalteNo.UI.Services;
using GalteNo.UI.ViewModels;
using Microsoft.Extensions.Configuration;

namespace GalteNo.Tests.UI;

/// <summary>The site page's "start download" message, on the real services and aria2c.</summary>
[Collection(Storage.StorageCollection.Name)]
public sealed class WebBridgeTests
{
    /// <summary>The comparison window, answered as a user who picks the folder and confirms.</summary>
    private sealed class ConfirmIn(string folder) : IHardwareComparisonDialogService
    {
        /// <summary>
        /// Sets the folder the test chose on the view model and returns true, as if the user
        /// confirmed.
        /// </summary>
        public Task<bool> ShowComparisonAsync(HardwareComparisonViewModel viewModel)
        {
            viewModel.SelectedFolder = folder;
            return Task.FromResult(true);
        }
    }

    [Fact]
    public async Task Start_download_queues_an_owned_box_and_refuses_one_the_account_has_not_bought()
    {
        // The entitled box's link in the reply below points at this server's Url.
        using var server = new LoopbackFileServer(64 * 1024);
        await using var app = await AppHost.StartAsync();
        await app.SignInAsync();
        // 42 is owned by the account, 43 is not; both boxes are sold.
        app.Site = request => request.RequestUri!.AbsolutePath switch
        {
            var p when p.Contains("/feed/posts/") => AppHost.Reply(200, $$"""
                {"id":{{p[^2..]}},"title":"Game {{p[^2..]}}","downloadLinks":[{"title":"Main","sell":true,"links":[{"title":"p1","url":"http://catalogue/p1","sizeMb":1}]}]}
                """),
            var p => AppHost.Reply(200, $$"""
                {"downloadBoxes":[{"title":"Main","isPurchaseRequired":true,"canDownload":{{(p.EndsWith("42") ? "true" : "false")}},"links":[{"title":"p1","sizeMb":1,"url":"{{server.Url}}"}]}]}
                """),
        };
        // The notification center is read after both messages to find the refusal.
        var center = app.Get<INotificationCenter>();
        var page = new WebShellViewModel(app.Get<IConfiguration>(), app.Get<IContentDetailService>(), app.Get<IDownloadOrchestrator>(),
            app.Get<INotificationService>(), app.Get<IHardwareDetectionService>(), app.Get<IHardwareBenchmarkMatcher>(),
            new ConfirmIn(Path.Combine(app.Folder, "dl")), app.Get<ISettingsService>(), app.Get<IDiskSpaceService>(),
            app.Get<IConnectivityService>(), new NavigationService(null!), app.Get<IAccountSessionService>(), app.Get<IEntitledDownloadService>(),
            null!, app.Get<IAppearanceService>(), app.Get<IGameWebStateService>(), null!, app.Get<IAppMessenger>(),
            app.Get<IShortcutPreferenceService>(), app.Get<IDownloadFoldersService>(),
            new HardwareComparisonFactory(app.Get<IHardwareDetectionService>(), app.Get<IHardwareBenchmarkMatcher>(), app.Get<IDiskSpaceService>()));

        // Both messages go through the same bridge handler and differ only in content id and page
        // address.
        await page.HandleBridgeMessageAsync("""{"type":"start-download","contentId":42,"boxTitle":"Main"}""", AppHost.SiteUrl + "/content/42");
        await page.HandleBridgeMessageAsync("""{"type":"start-download","contentId":43,"boxTitle":"Main"}""", AppHost.SiteUrl + "/content/43");

        var part = Assert.Single(await app.Get<IDownloadManagerService>().GetAllAsync());
        // The queued part's folder is the chosen folder, then the game title, then the box title.
        Assert.Equal((42, "p1", Path.Combine(app.Folder, "dl", "Game 42", "Main")), (part.ContentId, part.PartTitle, part.DestinationDirectory));
        var refused = Assert.Single(center.Items, n => n.Severity == NotificationSeverity.Error);
        // The refusal names the game title and box in its message and carries
        // EntitlementLogic.PurchaseMessage as its details.
        Assert.Equal(("Game 43 — Main", EntitlementLogic.PurchaseMessage), (refused.Message, refused.Details));
    }
}
