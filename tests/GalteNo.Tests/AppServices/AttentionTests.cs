/*
 * Fills storage with one failed install, one installed game whose executable is absent, and a
 * cached detail that offers a newer box. It then checks that the attention centre lists one entry
 * of each kind and that a dismissed entry stays gone after another refresh.
 */
using GalteNo.AppServices;
using GalteNo.Domain.Content;
using GalteNo.Domain.Enums;
using GalteNo.Domain.Installation;
using GalteNo.Storage;

namespace GalteNo.Tests.AppServices;

[Collection(Storage.StorageCollection.Name)]
public sealed class AttentionTests
{
    [Fact]
    public async Task Attention_lists_failed_installs_lost_executables_and_new_versions_until_dismissed()
    {
        await using var app = await AppHost.StartAsync();
        var folder = Directory.CreateDirectory(Path.Combine(app.Folder, "Game")).FullName;
        // The recorded lost.exe is never created in the folder, which makes it a missing
        // executable.
        await app.Get<IInstalledGameRepository>().UpsertAsync(
            new InstalledGame(1, "Lost", folder, Path.Combine(folder, "lost.exe"), folder, "v1.0", "Lost [v1.0]", DateTime.UtcNow));
        // The cached box title "Lost [v1.2]" differs from the installed "Lost [v1.0]", which is
        // what produces the new-version entry.
        await app.Get<IContentDetailCacheRepository>().UpsertAsync(new ContentDetail
        {
            Id = 1, Title = "Lost", Type = "game",
            DownloadBoxes = [new DownloadBox { Title = "Lost [v1.2]", BoxType = DownloadBoxType.Default, IsPurchaseRequired = false }],
        });
        // A failed operation whose ErrorMessage must appear in the entry's message.
        var failed = new InstallationOperation(Guid.NewGuid(), 2, "Broken", "Main", "ArchiveInvalid", [], DateTime.UtcNow, DateTime.UtcNow,
            ErrorMessage: "part 2 is damaged");
        await app.Get<IInstallationOperationRepository>().AddAsync(failed);
        var centre = app.Get<IAttentionCenterService>();

        await centre.RefreshAsync();
        var listed = centre.Entries.Select(e => (e.Item.Kind, e.Item.ContentId)).ToList();
        // Dismissal is by entry key, and the following refresh shows it persists rather than being
        // rebuilt.
        await centre.DismissAsync(centre.Entries.Single(e => e.Item.Kind == AttentionKind.ExecutableMissing).Key);
        await centre.RefreshAsync();
        var afterDismiss = centre.Entries.Select(e => e.Item.Kind).ToList();

        // Order() sorts the tuples, so the assertion does not depend on the order the centre lists
        // entries.
        Assert.Equal([(AttentionKind.InstallFailed, 2), (AttentionKind.ExecutableMissing, 1), (AttentionKind.NewVersion, 1)], listed.Order());
        var install = centre.Entries.Single(e => e.Item.Kind == AttentionKind.InstallFailed).Item;
        // The message is a fixed prefix followed by the operation's ErrorMessage.
        Assert.Equal((failed.Id, "نصب متوقف شد: part 2 is damaged"), (install.OperationId, install.Message));
        Assert.Contains("Lost [v1.2]", centre.Entries.Single(e => e.Item.Kind == AttentionKind.NewVersion).Item.Message);
        Assert.Equal([AttentionKind.InstallFailed, AttentionKind.NewVersion], afterDismiss.Order());
    }
}
