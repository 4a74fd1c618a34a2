/*
 * Tests the feed client against FakeSite. The checks cover the query string built for a page of
 * latest posts and how the feed page, a detail post, its download boxes and its system
 * requirements are mapped. They also cover how HTTP errors, bad bodies and network failures come
 * back as failed results with a code and message.
 */
using GalteNo.Api;
using GalteNo.Domain.Content;
using GalteNo.Domain.Enums;

namespace GalteNo.Tests.Api;

public sealed class FeedApiClientTests
{
    [Fact]
    public async Task Latest_posts_ask_for_the_page_and_map_the_feed_page()
    {
        // The second item has only an id, to show how missing fields map.
        var site = new FakeSite(200, """
            {"data":[{"id":5,"title":"Hades","persianTitle":"هیدس","type":"game","coverImage":"c.jpg","releaseYear":2020,"platforms":["pc"]},
                     {"id":6}],
             "meta":{"currentPage":2,"lastPage":9,"perPage":20,"total":170}}
            """);

        // ModifiedSince is 10:00 at +02:00.
        var result = await site.Client<ILorvedexFeedApiClient>().GetLatestPostsAsync(
            new FeedQueryOptions { Page = 2, ModifiedSince = new DateTimeOffset(2024, 5, 1, 10, 0, 0, TimeSpan.FromHours(2)) });

        // The limit defaults to 20, and modifiedSince goes out as UTC: 10:00 at +02:00 becomes
        // 08:00:00.
        site.AssertRequest("GET", "api/feed/posts?page=2&limit=20&modifiedSince=2024-05-01T08:00:00");
        // Feed requests carry no cookie.
        Assert.Null(site.Cookie);
        var page = result.Value;
        // The meta object maps to PaginationInfo as current page, last page, per page and total.
        Assert.Equal(new PaginationInfo(2, 9, 20, 170), page.Pagination);
        var hades = page.Items[0];
        Assert.Equal((5, "Hades", "هیدس", "game", "c.jpg", 2020, "pc"),
            (hades.Id, hades.Title, hades.PersianTitle, hades.Type, hades.CoverImageUrl, hades.ReleaseYear, hades.Platforms.Single()));
        // A bare entry still maps: empty title and type, empty lists.
        var bare = page.Items[1];
        Assert.Equal((6, "", "", 0), (bare.Id, bare.Title, bare.Type, bare.Platforms.Count + bare.Features.Count));
    }

    [Fact]
    public async Task Post_by_id_maps_boxes_and_requirements()
    {
        var site = new FakeSite(200, """
            {"id":42,"title":"Hades","type":"game","genres":["rogue"],
             "systemRequirements":{"minimum":{"os":"Windows 10","cpus":[{"model":"i5","benchmarkScore":100}],"vramGb":1.5,"ramGb":8}},
             "downloadLinks":[
               {"title":"Main","type":"Dubbed","sell":true,"links":[{"title":"p1","url":"https://dl/p1","sizeMb":700},{"title":"p2","sizeMb":300.5}]},
               {"title":"Extra","type":"patch"}]}
            """);

        var detail = (await site.Client<ILorvedexFeedApiClient>().GetPostByIdAsync(42)).Value;

        site.AssertRequest("GET", "api/feed/posts/42");
        Assert.Equal(["rogue"], detail.Genres);
        // With no specifications in the reply, the shared ContentSpecifications.Empty instance is
        // used.
        Assert.Same(ContentSpecifications.Empty, detail.Specifications);
        var minimum = detail.SystemRequirements!.Minimum!;
        Assert.Equal(("Windows 10", "i5", 100, 1.5, 8), (minimum.OperatingSystem, minimum.Cpus[0].Model, minimum.Cpus[0].BenchmarkScore, minimum.VramGb, minimum.RamGb));
        Assert.Null(detail.SystemRequirements.Recommended);
        var main = detail.DownloadBoxes[0];
        // "Dubbed" gives the box type and sell:true makes purchase required. The purchase URL here
        // is the one URL in the links, and the link with no url maps to "". The total size is 700
        // + 300.5 = 1000.5.
        Assert.Equal((DownloadBoxType.Dubbed, true, "https://dl/p1", "", 1000.5),
            (main.BoxType, main.IsPurchaseRequired, main.PurchaseUrl, main.Links[1].Url, main.TotalSizeMb));
        // The unknown type "patch" maps to Unknown, the missing sell to false and the missing
        // links to an empty list.
        Assert.Equal((DownloadBoxType.Unknown, false, 0), (detail.DownloadBoxes[1].BoxType, detail.DownloadBoxes[1].IsPurchaseRequired, detail.DownloadBoxes[1].Links.Count));
    }

    [Theory]
    [InlineData(404, null, "Api.NotFound", "api/feed/posts/42")]
    [InlineData(401, """{"error":"دسترسی ندارید"}""", "Api.InvalidResponse", "HTTP 401")]
    [InlineData(200, "<html>", "Api.InvalidResponse", "malformed body")]
    [InlineData(200, "null", "Api.InvalidResponse", "empty body")]
    [InlineData(0, null, "Api.Network", "connection refused")]
    public async Task Failures_come_back_as_results(int status, string? body, string code, string inMessage)
    {
        var result = await new FakeSite(status, body).Client<ILorvedexFeedApiClient>().GetPostByIdAsync(42);

        Assert.Equal(code, result.Error.Code);
        Assert.Contains(inMessage, result.Error.Message);
    }
}
