/*
 * Checks that the translation sharing client lists, downloads and uploads shared translation
 * packages in the site's JSON shape. It also checks that download and upload report refusals and
 * network drops with the same codes. The shared Package fixture serves both as the upload body and
 * as the expected lines of a download.
 */
using GalteNo.Api;

namespace GalteNo.Tests.Api;

public sealed class TranslationSharingClientTests
{
    /// <summary>
    /// The positional values and the named Manual, Edited and Uses arguments serialize to the
    /// camelCase fields asserted in the upload body below.
    /// </summary>
    private static readonly SharedTranslationPackage Package = new(
        [new SharedLine("Hi", "سلام", Manual: true, Uses: 2)],
        [new SharedGlossaryEntry("Ash", "اش", "name", Edited: true, Uses: 1)],
        new SharedAtmosphere("dark fantasy", "grim", Edited: false));

    [Fact]
    public async Task List_asks_for_a_games_versions_in_the_chosen_order()
    {
        var site = new FakeSite(200, """
            [{"id":3,"contributor":"Sara","providerId":"gemini","lineCount":120,"manualLineCount":4,"glossaryCount":9,
              "score":4.5,"downloadCount":30,"updatedAtUtc":"2024-05-01T08:00:00","hasAtmosphere":true}]
            """);

        var result = await site.Client<ITranslationSharingClient>().ListAsync(7, SharedTranslationSort.DownloadCount);

        // The sort enum value travels as a camelCase query value, here downloadCount.
        site.AssertRequest("GET", "api/content/7/translations?sort=downloadCount");
        Assert.Equal(new SharedTranslationInfo(3, "Sara", "gemini", 120, 4, 9, 4.5, 30, new DateTime(2024, 5, 1, 8, 0, 0), true),
            Assert.Single(result.Value));
    }

    [Fact]
    public async Task Download_reads_the_package_with_missing_parts_empty()
    {
        // The body has no glossary and a null atmosphere: the glossary must come back empty and
        // the atmosphere null.
        var site = new FakeSite(200, """{"lines":[{"source":"Hi","translation":"سلام","manual":true,"uses":2}],"atmosphere":null}""");

        var package = (await site.Client<ITranslationSharingClient>().DownloadAsync(42)).Value;

        site.AssertRequest("GET", "api/translations/42");
        Assert.Equal(Package.Lines, package.Lines);
        Assert.Empty(package.Glossary);
        Assert.Null(package.Atmosphere);
    }

    [Fact]
    public async Task Upload_posts_the_package_with_the_session_cookie()
    {
        var site = new FakeSite(201);

        var result = await site.Client<ITranslationSharingClient>().UploadAsync("tok", 7, "gemini", Package);

        Assert.True(result.IsSuccess);
        site.AssertRequest("POST", "api/content/7/translations", """
            {"providerId":"gemini",
             "lines":[{"source":"Hi","translation":"سلام","manual":true,"uses":2}],
             "glossary":[{"term":"Ash","translation":"اش","kind":"name","edited":true,"uses":1}],
             "atmosphere":{"description":"dark fantasy","brief":"grim","edited":false}}
            """);
        Assert.Equal("lorvedex_user_token=tok", site.Cookie);
    }

    /// <summary>
    /// The same mapping holds for both calls. A 401 gives Sharing.Unauthorized, a 429 keeps the
    /// server's text, a non-JSON 502 gives a message naming the status, and a dropped connection's
    /// message is expected to contain "connection refused".
    /// </summary>
    [Theory]
    [InlineData(401, null, "Sharing.Unauthorized", "نشست")]
    [InlineData(429, """{"error":"سهمیه‌ی امروز تمام شد."}""", "Sharing.Failed", "سهمیه‌ی امروز تمام شد.")]
    [InlineData(502, "<html>", "Sharing.Failed", "502")]
    [InlineData(0, null, "Api.Network", "connection refused")]
    public async Task Refusals_and_network_failures_keep_their_meaning(int status, string? body, string code, string inMessage)
    {
        var client = new FakeSite(status, body).Client<ITranslationSharingClient>();

        var download = await client.DownloadAsync(42);
        var upload = await client.UploadAsync("tok", 7, "gemini", Package);

        foreach (var error in new[] { download.Error, upload.Error })
        {
            Assert.Equal(code, error.Code);
            Assert.Contains(inMessage, error.Message);
        }
    }
}
