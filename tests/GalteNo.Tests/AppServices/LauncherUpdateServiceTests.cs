/*
 * Runs the launcher update service end to end against a stubbed site. Feed builds a one-release
 * JSON feed, version 999.1.0, pointing at the site's files/full.zip with the package's SHA-256 and
 * size, and signs the feed text. The site stub answers paths ending in .sig with the signature,
 * paths ending in .json with the feed, and anything else with package bytes. The first test goes
 * from Available to Ready, stages the zip and starts the setup program. The other two tests break
 * either the key or the package and expect Failed.
 */
using System.Security.Cryptography;
using System.Text;
using GalteNo.AppServices;

namespace GalteNo.Tests.AppServices;

[Collection(Storage.StorageCollection.Name)]
public sealed class LauncherUpdateServiceTests
{
    private static readonly byte[] Package = Encoding.UTF8.GetBytes("the new launcher build");

    /// <summary>Where the service stages packages until the setup program applies them.</summary>
    private static readonly string Staging = Path.Combine(Path.GetTempPath(), "GalteNoUpdate");

    /// <summary>A feed with one release newer than any build, signed with <paramref name="privateKey"/>.</summary>
    private static (string Feed, string Signature) Feed(string privateKey, byte[] package)
    {
        // The hash is written as lowercase hex, the form the feed carries.
        var sha = Convert.ToHexString(SHA256.HashData(package)).ToLowerInvariant();
        var feed = $$$"""{"releases":[{"version":"999.1.0","date":"2026-12-01","notes":["Faster start"],"package":{"url":"{{{AppHost.SiteUrl}}}/files/full.zip","sha256":"{{{sha}}}","size":{{{package.Length}}}}}]}""";
        // The signature covers the exact UTF-8 bytes of this string, so the stub must serve the
        // same text unchanged.
        return (feed, UpdateSigning.Sign(Encoding.UTF8.GetBytes(feed), privateKey));
    }

    [Fact]
    public async Task A_signed_release_is_found_downloaded_and_checked()
    {
        var keys = UpdateSigning.GenerateKeys();
        var (feed, signature) = Feed(keys.PrivateKey, Package);
        // The matching public key reaches the service through the LauncherUpdate:PublicKey
        // setting.
        var app = await AppHost.StartAsync(new Dictionary<string, string?> { ["LauncherUpdate:PublicKey"] = keys.PublicKey });
        await using var _ = app;
        app.Site = request => request.RequestUri!.AbsolutePath.EndsWith(".sig") ? AppHost.Reply(200, signature)
            : request.RequestUri.AbsolutePath.EndsWith(".json") ? AppHost.Reply(200, feed)
            : new HttpResponseMessage(System.Net.HttpStatusCode.OK) { Content = new ByteArrayContent(Package) };
        var updates = app.Get<ILauncherUpdateService>();

        await updates.CheckAsync(manual: true);
        Assert.Equal(LauncherUpdateStatus.Available, updates.Status);
        Assert.Equal("999.1.0", updates.Available!.Version);

        await updates.DownloadAsync();
        Assert.Equal(LauncherUpdateStatus.Ready, updates.Status);
        Assert.Equal(Package.Length, updates.DownloadSize);
        Assert.False(updates.DownloadIsDelta);
        // The staged package is named after the release version inside the shared temp staging
        // folder.
        var staged = Assert.Single(Directory.GetFiles(Staging, "GalteNo-999.1.0.zip"));

        // The setup program beside the launcher, here a script that notes how it was started.
        var setup = Path.Combine(AppContext.BaseDirectory, "Uninstall.exe");
        // The script writes its arguments to a file named after the path it was run as.
        TranslationSessionServiceTests.WriteScript(setup, "#!/bin/sh\necho \"$@\" > \"$0.args\"\n");
        try
        {
            Assert.Null(updates.StartInstall());
            // The arguments file lands in Staging as Updater.exe.args, so the service runs the
            // setup program as Updater.exe from the staging folder.
            var args = Path.Combine(Staging, "Updater.exe.args");
            // The program runs on its own, so the test polls until the file has content.
            await AppHost.WaitUntilAsync(() => File.Exists(args) && File.ReadAllText(args).Length > 0);
            // The program must get the staged zip, the launcher folder without its trailing slash,
            // and this process id to wait on.
            Assert.Equal($"/apply {staged} /target {AppContext.BaseDirectory.TrimEnd('/')} /wait {Environment.ProcessId}",
                File.ReadAllText(args).Trim());
        }
        finally
        {
            // The fake setup program is removed so that no other run finds it beside the test
            // binaries.
            File.Delete(setup);
        }
    }

    [Fact]
    public async Task A_feed_signed_by_another_key_is_not_believed()
    {
        var (feed, signature) = Feed(UpdateSigning.GenerateKeys().PrivateKey, Package);
        // The service trusts a fresh key pair, not the one that signed the feed.
        var app = await AppHost.StartAsync(new Dictionary<string, string?> { ["LauncherUpdate:PublicKey"] = UpdateSigning.GenerateKeys().PublicKey });
        await using var _ = app;
        app.Site = request => AppHost.Reply(200, request.RequestUri!.AbsolutePath.EndsWith(".sig") ? signature : feed);
        var updates = app.Get<ILauncherUpdateService>();

        await updates.CheckAsync(manual: true);

        Assert.Equal(LauncherUpdateStatus.Failed, updates.Status);
        Assert.Null(updates.Available);
    }

    [Fact]
    public async Task A_package_changed_on_the_way_is_refused()
    {
        var keys = UpdateSigning.GenerateKeys();
        var (feed, signature) = Feed(keys.PrivateKey, Package);
        var app = await AppHost.StartAsync(new Dictionary<string, string?> { ["LauncherUpdate:PublicKey"] = keys.PublicKey });
        await using var _ = app;
        // ToArray copies the bytes so the shared Package stays intact. Flipping one bit keeps the
        // size and changes only the hash.
        var tampered = Package.ToArray();
        tampered[0] ^= 1;
        app.Site = request => request.RequestUri!.AbsolutePath.EndsWith(".sig") ? AppHost.Reply(200, signature)
            : request.RequestUri.AbsolutePath.EndsWith(".json") ? AppHost.Reply(200, feed)
            : new HttpResponseMessage(System.Net.HttpStatusCode.OK) { Content = new ByteArrayContent(tampered) };
        var updates = app.Get<ILauncherUpdateService>();
        // The launcher is up, so packages staged by an earlier run are spent.
        updates.ReportStarted();

        await updates.CheckAsync(manual: true);
        await updates.DownloadAsync();

        Assert.Equal(LauncherUpdateStatus.Failed, updates.Status);
        // Nothing is left staged after the hash mismatch.
        Assert.Empty(Directory.GetFiles(Staging, "GalteNo-999.1.0.zip"));
        // With no package ready, StartInstall returns a message instead of null.
        Assert.NotNull(updates.StartInstall());
    }
}
