/*
 * Publishes drafts to the notification centre and checks merging, id dedupe, toasts and the stored
 * state. Done builds a download-success draft for content 5 with a shared MergeKey. Two quick Done
 * drafts become one entry whose title gains a Persian-digit count of two and whose messages are
 * joined. A quiet draft with an ExternalId is stored without a toast, and a second draft with the
 * same ExternalId returns the first.
 */
using GalteNo.AppServices;
using GalteNo.Domain.Notifications;
using GalteNo.Storage;

namespace GalteNo.Tests.AppServices;

[Collection(Storage.StorageCollection.Name)]
public sealed class NotificationTests
{
    private static NotificationDraft Done(string game) => new(
        NotificationCategory.Download, NotificationSeverity.Success, "دانلود کامل شد", game, ContentTitle: game,
        ContentId: 5, Target: NotificationTarget.GameDetails, MergeKey: "download-done");

    [Fact]
    public async Task Centre_merges_quick_repeats_skips_known_ids_and_marks_read_in_the_store()
    {
        await using var app = await AppHost.StartAsync();
        var centre = app.Get<INotificationCenter>();
        await centre.InitializeAsync();
        var toasts = new List<AppNotification>();
        centre.Published += (_, n) => toasts.Add(n);

        var first = centre.Publish(Done("A"));
        // The same MergeKey folds this draft into the first. Since it now covers two games, its
        // target becomes the installed games list and it drops its content id.
        var merged = centre.Publish(Done("B"));
        // Quiet keeps this one out of the toasts, which hold only the first id and the merged one.
        var site = centre.Publish(new NotificationDraft(NotificationCategory.Account, NotificationSeverity.Info, "t", "m", ExternalId: "site:1", Quiet: true));
        // An ExternalId already seen returns the existing notification and stores nothing new.
        var repeat = centre.Publish(new NotificationDraft(NotificationCategory.Account, NotificationSeverity.Info, "t2", "m2", ExternalId: "site:1"));
        centre.MarkRead(merged.Id);

        Assert.Equal(first.Id, merged.Id);
        Assert.Equal(("دانلود کامل شد (۲)", "A، B", NotificationTarget.InstalledGames, null), (merged.Title, merged.Message, merged.Target, merged.ContentId));
        Assert.Same(site, repeat);
        Assert.Equal([first.Id, merged.Id], toasts.Select(n => n.Id));
        // Only the quiet site notification is still unread after the merged one is marked read.
        Assert.Equal(1, centre.UnreadCount);
        var repository = app.Get<INotificationRepository>();
        // The store is written in the background, so the test waits until the read flag reaches
        // it.
        await AppHost.WaitUntilAsync(() => repository.GetAllAsync().Result.Count(n => n.IsRead) == 1);
        var stored = await repository.GetAllAsync();
        Assert.Equal(2, stored.Count);
        Assert.Equal("A، B", stored.Single(n => n.Id == merged.Id).Message);
    }
}
