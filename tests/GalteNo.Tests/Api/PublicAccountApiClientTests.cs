/*
 * Drives each public account call through FakeSite and checks the request line, body and session
 * headers it sends, then how each reply becomes a value or an error code. Account reads and writes
 * carry the token as the lorvedex_user_token cookie. The content-box call sends it as a Bearer
 * header instead, and taxonomy lookups send no session at all. Failures fall into three kinds:
 * server refusals that keep the server's own message, HTTP errors whose message names only the
 * status, and dropped connections reported as Api.Network.
 */
using System.Net;
using GalteNo.Api;

namespace GalteNo.Tests.Api;

public sealed class PublicAccountApiClientTests
{
    /// <summary>
    /// The exact Cookie header expected for the token "tok"; FakeSite records the header as sent,
    /// so any extra attribute or encoding would fail the comparison.
    /// </summary>
    private const string Cookie = "lorvedex_user_token=tok";

    /// <summary>
    /// A 204 with no body counts as success, a 400 keeps the server's error text under
    /// Account.OtpRequestFailed, and a dropped connection gives Api.Network with a fixed message
    /// prefix.
    /// </summary>
    [Theory]
    [InlineData(204, null, null, null)]
    [InlineData(400, """{"error":"شماره معتبر نیست."}""", "Account.OtpRequestFailed", "شماره معتبر نیست.")]
    [InlineData(0, null, "Api.Network", "اتصال")]
    public async Task Otp_request_posts_the_mobile_and_shows_the_servers_refusal(int status, string? body, string? code, string? message)
    {
        var site = new FakeSite(status, body);

        var result = await site.Client<IPublicAccountApiClient>().RequestOtpAsync("09120000000");

        site.AssertRequest("POST", "api/auth/request-otp", """{"mobile":"09120000000"}""");
        Assert.Equal(code, result.IsFailure ? result.Error.Code : null);
        // On success both sides fall back to an empty string, and StartsWith with an empty prefix
        // always passes, so the message is only checked on failures.
        Assert.StartsWith(message ?? "", result.IsFailure ? result.Error.Message : "");
    }

    /// <summary>
    /// The cookie value is URL-encoded, so %2B must decode to + and it wins over the body's token.
    /// With no cookie the body's token is used, and a whitespace-only token is refused as
    /// Account.OtpRejected.
    /// </summary>
    [Theory]
    [InlineData("lorvedex_user_token=ab%2Bc; Path=/; HttpOnly", """{"token":"from-body"}""", "ab+c")]
    [InlineData(null, """{"token":"from-body","userId":3}""", "from-body")]
    [InlineData(null, """{"token":" "}""", null)]
    public async Task Otp_verify_takes_the_session_cookie_before_the_body(string? setCookie, string body, string? token)
    {
        var site = new FakeSite(() =>
        {
            var reply = FakeSite.Reply(200, body);
            if (setCookie is not null) reply.Headers.Add("Set-Cookie", setCookie);
            return reply;
        });

        var result = await site.Client<IPublicAccountApiClient>().VerifyOtpAsync("0912", "1234");

        site.AssertRequest("POST", "api/auth/verify-otp", """{"mobile":"0912","code":"1234"}""");
        Assert.Equal(token, result.IsSuccess ? result.Value : null);
        Assert.Equal(token is null ? "Account.OtpRejected" : null, result.IsFailure ? result.Error.Code : null);
    }

    [Fact]
    public async Task Notifications_are_read_with_the_session_cookie()
    {
        var site = new FakeSite(200, """{"items":[{"id":1,"type":"sale","title":"Off","body":null,"createdAtUtc":"2024-05-01T08:00:00"}]}""");

        var result = await site.Client<IPublicAccountApiClient>().GetNotificationsAsync("tok", 5);

        site.AssertRequest("GET", "api/notifications?pageSize=5");
        Assert.Equal(Cookie, site.Cookie);
        var item = Assert.Single(result.Value);
        // A null body becomes an empty string and the last field stays null. DateTime equality
        // compares ticks and ignores Kind, so the separate check is what proves the offset-less
        // timestamp is marked Utc.
        Assert.Equal(new SiteNotification(1, "sale", "Off", "", new DateTime(2024, 5, 1, 8, 0, 0), null), item);
        Assert.Equal(DateTimeKind.Utc, item.CreatedAtUtc.Kind);
    }

    /// <summary>
    /// On a read, a 401 is not turned into a session error: it becomes Api.InvalidResponse whose
    /// message contains "HTTP 401", and the server's error text is dropped.
    /// </summary>
    [Theory]
    [InlineData(401, """{"error":"x"}""", "Api.InvalidResponse", "HTTP 401")]
    [InlineData(0, null, "Api.Network", "اتصال")]
    public async Task Read_failures_carry_only_the_status(int status, string? body, string code, string inMessage)
    {
        var result = await new FakeSite(status, body).Client<IPublicAccountApiClient>().GetNotificationsAsync("tok", 5);

        Assert.Equal(code, result.Error.Code);
        Assert.Contains(inMessage, result.Error.Message);
    }

    [Fact]
    public async Task Library_keeps_rows_whose_content_is_gone()
    {
        // The second row has no isFavorite and a null content. It must be kept with a null Title
        // and IsFavorite false rather than skipped.
        var site = new FakeSite(200, """
            [{"contentId":5,"addedAtUtc":"2024-05-01T08:00:00","isFavorite":true,"content":{"title":"Hades","coverImageUrl":"c.jpg","releaseYear":2020}},
             {"contentId":6,"addedAtUtc":"2024-05-02T08:00:00","content":null}]
            """);

        var items = (await site.Client<IPublicAccountApiClient>().GetLibraryAsync("tok")).Value;

        site.AssertRequest("GET", "api/library");
        Assert.Equal(Cookie, site.Cookie);
        Assert.Equal((5, "Hades", "c.jpg", 2020, true), (items[0].ContentId, items[0].Title, items[0].CoverImageUrl, items[0].ReleaseYear, items[0].IsFavorite));
        Assert.Equal((6, null, false), (items[1].ContentId, items[1].Title, items[1].IsFavorite));
    }

    /// <summary>
    /// On a write, a 401 maps to Account.UpdateFailed, a 400 with an error body maps to
    /// Api.InvalidResponse, and a 204 is success.
    /// </summary>
    [Theory]
    [InlineData(204, null, null)]
    [InlineData(401, null, "Account.UpdateFailed")]
    [InlineData(400, """{"error":"x"}""", "Api.InvalidResponse")]
    [InlineData(0, null, "Api.Network")]
    public async Task Writes_send_their_body_with_the_cookie_and_read_an_expired_session_as_update_failed(int status, string? body, string? code)
    {
        var site = new FakeSite(status, body);

        var result = await site.Client<IPublicAccountApiClient>().SetFavoriteAsync("tok", 5, true);

        site.AssertRequest("PUT", "api/library/5/favorite", """{"favorite":true}""");
        Assert.Equal(Cookie, site.Cookie);
        Assert.Equal(code, result.IsFailure ? result.Error.Code : null);
    }

    [Theory]
    [InlineData(200, """{"json":"[1]","updatedAtUtc":"2024-05-01T08:00:00"}""", null, "[1]")]
    [InlineData(200, "{}", null, "[]")]
    [InlineData(401, null, "Account.Unauthorized", null)]
    [InlineData(409, """{"error":"نسخه‌ی تازه‌تری هست."}""", "Account.CollectionsFailed", "نسخه‌ی تازه‌تری هست.")]
    public async Task Collections_are_saved_as_a_json_string(int status, string body, string? code, string? jsonOrMessage)
    {
        var site = new FakeSite(status, body);

        var result = await site.Client<IPublicAccountApiClient>().SaveCollectionsAsync("tok", "[1]");

        site.AssertRequest("PUT", "api/library/collections", """{"json":"[1]"}""");
        Assert.Equal(Cookie, site.Cookie);
        Assert.Equal(code, result.IsFailure ? result.Error.Code : null);
        Assert.Equal(jsonOrMessage, result.IsFailure ? code == "Account.Unauthorized" ? null : result.Error.Message : result.Value.Json);
    }

    [Theory]
    [InlineData(200, null)]
    [InlineData(401, "Account.Unauthorized")]
    public async Task Profile_reads_the_mobile_and_resolves_the_avatar_against_the_site(int status, string? code)
    {
        // The 401 row is given the same profile body, which shows the status alone decides
        // failure. The relative avatarUrl must be joined to FakeSite.BaseUrl with one slash.
        var site = new FakeSite(status, """{"displayName":"Sara","avatarUrl":"media/a.png","mobileNumber":"0912"}""");

        var result = await site.Client<IPublicAccountApiClient>().GetProfileAsync("tok");

        site.AssertRequest("GET", "api/me");
        Assert.Equal(Cookie, site.Cookie);
        Assert.Equal(code, result.IsFailure ? result.Error.Code : null);
        if (code is null)
            Assert.Equal(new AccountProfileInfo("Sara", $"{FakeSite.BaseUrl}/media/a.png", "0912"), result.Value);
    }

    [Fact]
    public async Task Tickets_name_their_status_and_keep_the_update_time()
    {
        // Status arrives either as a number or as a name. The numeric 2 is expected as
        // "AwaitingUser" and "Closed" passes through unchanged, while a missing updatedAtUtc
        // leaves the update time null.
        var site = new FakeSite(200, """
            [{"id":1,"subject":"Crash","status":2,"createdAtUtc":"2024-05-01T08:00:00","updatedAtUtc":"2024-05-02T08:00:00"},
             {"id":2,"subject":"Refund","status":"Closed","createdAtUtc":"2024-05-03T08:00:00"}]
            """);

        var tickets = (await site.Client<IPublicAccountApiClient>().GetTicketsAsync("tok", 10)).Value;

        site.AssertRequest("GET", "api/tickets?pageSize=10");
        Assert.Equal(Cookie, site.Cookie);
        Assert.Equal(new SiteTicket(1, "Crash", "AwaitingUser", new DateTime(2024, 5, 1, 8, 0, 0), new DateTime(2024, 5, 2, 8, 0, 0)), tickets[0]);
        Assert.Equal(new SiteTicket(2, "Refund", "Closed", new DateTime(2024, 5, 3, 8, 0, 0), null), tickets[1]);
    }

    [Theory]
    [InlineData(200, null)]
    [InlineData(401, "Account.Unauthorized")]
    [InlineData(404, "Account.ContentNotFound")]
    [InlineData(403, "Api.InvalidResponse")]
    public async Task Content_boxes_are_asked_with_a_bearer_token(int status, string? code)
    {
        // Every status row gets the same body. The link without a url is expected to be dropped,
        // leaving one link. 401 and 404 map to account codes, while 403 falls through to
        // Api.InvalidResponse.
        var site = new FakeSite(status, """
            {"downloadBoxes":[{"title":"Main","isPurchaseRequired":true,"canDownload":false,
              "links":[{"title":"p1","sizeMb":700,"url":"https://dl/p1"},{"title":"dead","sizeMb":1}]}]}
            """);

        var result = await site.Client<IPublicAccountApiClient>().GetContentBoxesAsync(5, "tok");

        site.AssertRequest("GET", "api/content/5");
        Assert.Equal("Bearer tok", site.Authorization);
        Assert.Equal(code, result.IsFailure ? result.Error.Code : null);
        if (code is null)
        {
            var box = Assert.Single(result.Value);
            Assert.Equal(("Main", true, false, "https://dl/p1"), (box.Title, box.IsPurchaseRequired, box.CanDownload, Assert.Single(box.Links).Url));
        }
    }

    [Theory]
    [InlineData("""[{"id":5,"title":"Hades","genres":["rogue"]}]""", null)]
    [InlineData("""[{"title":"no id"}]""", "Api.InvalidResponse")]
    public async Task Games_of_a_term_need_an_id_each(string body, string? code)
    {
        var site = new FakeSite(200, body);

        var result = await site.Client<IPublicAccountApiClient>().GetGamesByTermAsync("genre", "rogue like");

        // The space in the term is percent-encoded in the path, and no cookie is sent because this
        // call takes no token. One item without an id fails the whole result.
        site.AssertRequest("GET", "api/taxonomies/genre/rogue%20like");
        Assert.Null(site.Cookie);
        Assert.Equal(code, result.IsFailure ? result.Error.Code : null);
        if (code is null)
            Assert.Equal((5, "Hades", "rogue"), (result.Value[0].Id, result.Value[0].Title, result.Value[0].Genres!.Single()));
    }
}
