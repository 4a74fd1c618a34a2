/*
 * Wraps the Site API's sign-in, profile, notification, library, collection, playtime, ticket,
 * taxonomy and content-download endpoints over one injected HttpClient, and turns every outcome
 * into a Result instead of an exception. Sign-in posts credentials and takes the session token
 * from the Set-Cookie header, or else from the response body. Later calls receive that token as an
 * argument and attach it to each request, so the shared client keeps no per-user state. Transport
 * failures map to one network error, refusals to server or HTTP-code errors, and unreadable bodies
 * to invalid-response errors.
 */
using System.Collections.Generic;
using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using GalteNo.Common.Results;
using GalteNo.Domain.Content;

namespace GalteNo.Api;

/// <summary>
/// Account, notification and ticket calls of the Site API. Authenticated calls carry the session
/// cookie explicitly rather than through the shared handler.
/// </summary>
internal sealed class PublicAccountApiClient : IPublicAccountApiClient
{
    /// <summary>
    /// Web defaults give camelCase names and case-insensitive matching, so the PascalCase records
    /// at the end of the class bind to the server's camelCase JSON; every serialize and deserialize
    /// call in this class passes these options.
    /// </summary>
    internal static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    /// <summary>
    /// Every call goes through this client, so relative paths such as "api/me" resolve against its
    /// BaseAddress; ResolveAddress reads the same base.
    /// </summary>
    private readonly HttpClient _httpClient;

    /// <summary>
    /// The server sets this cookie on sign-in, and every cookie-authenticated call below sends it
    /// back as "name=token".
    /// </summary>
    internal const string SessionCookieName = "lorvedex_user_token";

    public PublicAccountApiClient(HttpClient httpClient)
    {
        _httpClient = httpClient;
    }

    /// <summary>
    /// Posts {"mobile": ...} and reports only success or failure; the response body is read only
    /// when a failure message is needed.
    /// </summary>
    public async Task<Result> RequestOtpAsync(string mobile, CancellationToken cancellationToken = default)
    {
        try
        {
            using var response = await _httpClient
                .PostAsJsonAsync("api/auth/request-otp", new { mobile }, Json, cancellationToken)
                .ConfigureAwait(false);
            // Any non-success status goes through ServerErrorAsync, which prefers the server's own
            // text and keeps "Account.OtpRequestFailed" as the error code.
            return response.IsSuccessStatusCode
                ? Result.Success()
                : Result.Failure(await ServerErrorAsync(response, "Account.OtpRequestFailed", cancellationToken).ConfigureAwait(false));
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException)
        {
            // A connection or DNS failure, a client timeout and a cancelled token all end here,
            // because the last two surface as TaskCanceledException; all of them give the same
            // network error.
            return Result.Failure(NetworkError());
        }
    }

    /// <summary>
    /// Posts mobile and code to the verify route; on success the result carries the session token
    /// that the cookie-authenticated methods below expect as bearerToken.
    /// </summary>
    public Task<Result<string>> VerifyOtpAsync(
        string mobile,
        string code,
        CancellationToken cancellationToken = default)
        => PostForSessionAsync("api/auth/verify-otp", new { mobile, code }, "Account.OtpRejected", cancellationToken);

    /// <summary>The password route beside the one-time-code ones; the session comes back the same way.</summary>
    public Task<Result<string>> SignInWithPasswordAsync(
        string mobile,
        string password,
        CancellationToken cancellationToken = default)
        => PostForSessionAsync("api/auth/login", new { mobile, password }, "Account.PasswordRejected", cancellationToken);

    /// <summary>
    /// Shared by both sign-in routes: rejectedCode names the failure both when the server refuses
    /// and when a 2xx reply carries no usable token.
    /// </summary>
    private async Task<Result<string>> PostForSessionAsync(
        string path,
        object body,
        string rejectedCode,
        CancellationToken cancellationToken)
    {
        try
        {
            using var response = await _httpClient
                .PostAsJsonAsync(path, body, Json, cancellationToken)
                .ConfigureAwait(false);
            if (!response.IsSuccessStatusCode)
            {
                return Result.Failure<string>(await ServerErrorAsync(response, rejectedCode, cancellationToken).ConfigureAwait(false));
            }

            // The session travels in the httpOnly cookie; the body also echoes it for clients
            // that cannot read cookies.
            var token = ReadSessionCookie(response);
            // The body is parsed only when no session cookie came back, so a reply that has the
            // cookie never needs a token field in its body.
            if (token is null)
            {
                var reply = await response.Content.ReadFromJsonAsync<VerifyOtpResponse>(Json, cancellationToken).ConfigureAwait(false);
                // A JSON null body gives a null reply and so a null token.
                token = reply?.Token;
            }

            // Whitespace-only tokens count as missing, so a 2xx reply with neither a cookie nor a
            // body token still fails under rejectedCode.
            return string.IsNullOrWhiteSpace(token)
                ? Result.Failure<string>(new Error(rejectedCode, "پاسخ سرور معتبر نبود. دوباره تلاش کنید."))
                : Result.Success(token);
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException)
        {
            return Result.Failure<string>(NetworkError());
        }
        catch (JsonException)
        {
            // Reached when the fallback body is not valid JSON; reported under rejectedCode, the
            // same way as a missing token.
            return Result.Failure<string>(new Error(rejectedCode, "پاسخ سرور معتبر نبود. دوباره تلاش کنید."));
        }
    }

    /// <summary>
    /// Sends the session as a Cookie header and reads {"count": n}; a JSON null body reads as zero
    /// unread.
    /// </summary>
    public async Task<Result<int>> GetUnreadNotificationsAsync(
        string bearerToken,
        CancellationToken cancellationToken = default)
    {
        try
        {
            using var request = new HttpRequestMessage(HttpMethod.Get, "api/notifications/unread-count");
            request.Headers.Add("Cookie", $"{SessionCookieName}={bearerToken}");
            using var response = await _httpClient.SendAsync(request, cancellationToken).ConfigureAwait(false);
            if (!response.IsSuccessStatusCode)
            {
                // Refusals here are not read for a server message; only the numeric status goes
                // into the error, e.g. a 401 gives "HTTP 401".
                return Result.Failure<int>(ApiErrors.InvalidResponse($"HTTP {(int)response.StatusCode}"));
            }

            var body = await response.Content.ReadFromJsonAsync<CountResponse>(Json, cancellationToken).ConfigureAwait(false);
            return Result.Success(body?.Count ?? 0);
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException)
        {
            return Result.Failure<int>(NetworkError());
        }
        catch (JsonException)
        {
            return Result.Failure<int>(ApiErrors.InvalidResponse("malformed body"));
        }
    }

    /// <summary>
    /// pageSize goes into the query string as given; null text fields become empty strings, and a
    /// missing items array gives an empty list.
    /// </summary>
    public async Task<Result<IReadOnlyList<SiteNotification>>> GetNotificationsAsync(
        string bearerToken,
        int pageSize,
        CancellationToken cancellationToken = default)
    {
        try
        {
            using var request = new HttpRequestMessage(HttpMethod.Get, $"api/notifications?pageSize={pageSize}");
            request.Headers.Add("Cookie", $"{SessionCookieName}={bearerToken}");
            using var response = await _httpClient.SendAsync(request, cancellationToken).ConfigureAwait(false);
            if (!response.IsSuccessStatusCode)
            {
                return Result.Failure<IReadOnlyList<SiteNotification>>(ApiErrors.InvalidResponse($"HTTP {(int)response.StatusCode}"));
            }

            var body = await response.Content.ReadFromJsonAsync<NotificationPage>(Json, cancellationToken).ConfigureAwait(false);
            IReadOnlyList<SiteNotification> items = (body?.Items ?? [])
                .Select(n => new SiteNotification(
                    n.Id,
                    n.Type ?? string.Empty,
                    n.Title ?? string.Empty,
                    n.Body ?? string.Empty,
                    // The API serializes UTC timestamps without an offset; the kind says which it is.
                    DateTime.SpecifyKind(n.CreatedAtUtc, DateTimeKind.Utc),
                    n.ReadAtUtc))
                .ToList();
            return Result.Success(items);
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException)
        {
            return Result.Failure<IReadOnlyList<SiteNotification>>(NetworkError());
        }
        catch (JsonException)
        {
            return Result.Failure<IReadOnlyList<SiteNotification>>(ApiErrors.InvalidResponse("malformed body"));
        }
    }

    /// <summary>
    /// Reads the user's saved items with the session cookie; the reply is a bare JSON array of
    /// rows.
    /// </summary>
    public async Task<Result<IReadOnlyList<SiteLibraryItem>>> GetLibraryAsync(
        string bearerToken,
        CancellationToken cancellationToken = default)
    {
        try
        {
            using var request = new HttpRequestMessage(HttpMethod.Get, "api/library");
            request.Headers.Add("Cookie", $"{SessionCookieName}={bearerToken}");
            using var response = await _httpClient.SendAsync(request, cancellationToken).ConfigureAwait(false);
            if (!response.IsSuccessStatusCode)
            {
                return Result.Failure<IReadOnlyList<SiteLibraryItem>>(ApiErrors.InvalidResponse($"HTTP {(int)response.StatusCode}"));
            }

            var rows = await response.Content.ReadFromJsonAsync<List<LibraryRow>>(Json, cancellationToken).ConfigureAwait(false);
            // A missing or null body gives an empty list; a row whose Content is null keeps its
            // id, date and favorite flag, with title, cover and year as null.
            IReadOnlyList<SiteLibraryItem> items = (rows ?? [])
                .Select(r => new SiteLibraryItem(
                    r.ContentId,
                    DateTime.SpecifyKind(r.AddedAtUtc, DateTimeKind.Utc),
                    r.Content?.Title,
                    r.Content?.PersianTitle,
                    r.Content?.CoverImageUrl,
                    r.Content?.ReleaseYear,
                    r.IsFavorite))
                .ToList();
            return Result.Success(items);
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException)
        {
            return Result.Failure<IReadOnlyList<SiteLibraryItem>>(NetworkError());
        }
        catch (JsonException)
        {
            return Result.Failure<IReadOnlyList<SiteLibraryItem>>(ApiErrors.InvalidResponse("malformed body"));
        }
    }

    /// <summary>
    /// POST and DELETE on the same item route add or remove one content id; both use
    /// SendWithCookieAsync's status mapping, so an ended session reports "Account.UpdateFailed".
    /// </summary>
    public Task<Result> AddToLibraryAsync(string bearerToken, int contentId, CancellationToken cancellationToken = default) =>
        SendWithCookieAsync(HttpMethod.Post, $"api/library/{contentId}", bearerToken, cancellationToken);

    public Task<Result> RemoveFromLibraryAsync(string bearerToken, int contentId, CancellationToken cancellationToken = default) =>
        SendWithCookieAsync(HttpMethod.Delete, $"api/library/{contentId}", bearerToken, cancellationToken);

    /// <summary>
    /// Looks up games filed under one taxonomy term; neither a cookie nor a bearer header is sent.
    /// </summary>
    public async Task<Result<IReadOnlyList<SiteGameSummary>>> GetGamesByTermAsync(
        string key, string value, CancellationToken cancellationToken = default)
    {
        try
        {
            // Both segments are escaped so a value with spaces, slashes or question marks stays
            // inside its own path segment, e.g. "role playing" becomes "role%20playing".
            using var response = await _httpClient
                .GetAsync($"api/taxonomies/{Uri.EscapeDataString(key)}/{Uri.EscapeDataString(value)}", cancellationToken)
                .ConfigureAwait(false);
            if (!response.IsSuccessStatusCode)
            {
                return Result.Failure<IReadOnlyList<SiteGameSummary>>(ApiErrors.InvalidResponse($"HTTP {(int)response.StatusCode}"));
            }

            // Parsed as a JsonDocument rather than into a record, so each optional field's kind
            // can be checked before it is read.
            var stream = await response.Content.ReadAsStreamAsync(cancellationToken).ConfigureAwait(false);
            using var doc = await JsonDocument.ParseAsync(stream, cancellationToken: cancellationToken).ConfigureAwait(false);
            var games = new List<SiteGameSummary>();
            // A root that is not an array, such as an object or null, yields an empty success
            // rather than an error.
            if (doc.RootElement.ValueKind == JsonValueKind.Array)
            {
                foreach (var g in doc.RootElement.EnumerateArray())
                {
                    // id is required: a missing id throws KeyNotFoundException and a non-numeric
                    // one InvalidOperationException, and either fails the whole list. A non-number
                    // releaseYear becomes null, a null title becomes empty, and null genre entries
                    // are dropped.
                    games.Add(new SiteGameSummary(
                        g.GetProperty("id").GetInt32(),
                        g.TryGetProperty("title", out var t) ? t.GetString() ?? string.Empty : string.Empty,
                        g.TryGetProperty("persianTitle", out var fa) ? fa.GetString() : null,
                        g.TryGetProperty("coverImageUrl", out var cv) ? cv.GetString() : null,
                        g.TryGetProperty("releaseYear", out var y) && y.ValueKind == JsonValueKind.Number ? y.GetInt32() : null,
                        g.TryGetProperty("genres", out var genres) && genres.ValueKind == JsonValueKind.Array
                            ? genres.EnumerateArray().Select(g => g.GetString()).OfType<string>().ToList()
                            : null));
                }
            }

            return Result.Success<IReadOnlyList<SiteGameSummary>>(games);
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException)
        {
            return Result.Failure<IReadOnlyList<SiteGameSummary>>(NetworkError());
        }
        catch (Exception ex) when (ex is JsonException or KeyNotFoundException or InvalidOperationException)
        {
            // The exception's own message becomes the error detail, unlike the fixed "malformed
            // body" text of the other readers.
            return Result.Failure<IReadOnlyList<SiteGameSummary>>(ApiErrors.InvalidResponse(ex.Message));
        }
    }

    /// <summary>
    /// Reads the user's tickets with the session cookie, using the same JsonDocument approach as
    /// the taxonomy lookup.
    /// </summary>
    public async Task<Result<IReadOnlyList<SiteTicket>>> GetTicketsAsync(
        string bearerToken,
        int pageSize,
        CancellationToken cancellationToken = default)
    {
        try
        {
            using var request = new HttpRequestMessage(HttpMethod.Get, $"api/tickets?pageSize={pageSize}");
            request.Headers.Add("Cookie", $"{SessionCookieName}={bearerToken}");
            using var response = await _httpClient.SendAsync(request, cancellationToken).ConfigureAwait(false);
            if (!response.IsSuccessStatusCode)
            {
                return Result.Failure<IReadOnlyList<SiteTicket>>(ApiErrors.InvalidResponse($"HTTP {(int)response.StatusCode}"));
            }

            var stream = await response.Content.ReadAsStreamAsync(cancellationToken).ConfigureAwait(false);
            using var document = await JsonDocument.ParseAsync(stream, cancellationToken: cancellationToken).ConfigureAwait(false);
            var tickets = new List<SiteTicket>();
            // A root that is not an array gives an empty ticket list.
            if (document.RootElement.ValueKind == JsonValueKind.Array)
            {
                // id, subject and createdAtUtc are read with GetProperty and must be present;
                // updatedAtUtc is used only when it is a JSON string, so an absent field or a null
                // gives null.
                foreach (var ticket in document.RootElement.EnumerateArray())
                {
                    // The backend serializes the ticket status as a JSON number; the named status
                    // is derived here, or the list would show the raw digit.
                    tickets.Add(new SiteTicket(
                        ticket.GetProperty("id").GetInt32(),
                        ticket.GetProperty("subject").GetString() ?? string.Empty,
                        StatusName(ticket),
                        ticket.GetProperty("createdAtUtc").GetDateTime(),
                        ticket.TryGetProperty("updatedAtUtc", out var updated) && updated.ValueKind == JsonValueKind.String ? updated.GetDateTime() : null));
                }
            }

            return Result.Success<IReadOnlyList<SiteTicket>>(tickets);
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException)
        {
            return Result.Failure<IReadOnlyList<SiteTicket>>(NetworkError());
        }
        catch (JsonException)
        {
            return Result.Failure<IReadOnlyList<SiteTicket>>(ApiErrors.InvalidResponse("malformed body"));
        }
    }

    /// <summary>
    /// Maps the numeric ticket status (0 Open … 4 Closed) to its name; unknown numbers and a
    /// missing status read as "Open", and a status sent as text passes through.
    /// </summary>
    private static string StatusName(JsonElement ticket)
    {
        if (!ticket.TryGetProperty("status", out var status))
        {
            return "Open";
        }

        // For example, status 3 gives "Resolved" and 9 gives "Open"; a JSON null status yields a
        // null string from GetString and so also "Open".
        return status.ValueKind == JsonValueKind.Number
            ? status.GetInt32() switch
            {
                1 => "InProgress",
                2 => "AwaitingUser",
                3 => "Resolved",
                4 => "Closed",
                _ => "Open",
            }
            : status.GetString() ?? "Open";
    }

    /// <summary>
    /// relatedContentId is sent as null when absent, so the body always carries all four fields;
    /// the result is success or failure only, with no ticket id returned.
    /// </summary>
    public Task<Result> CreateTicketAsync(
        string bearerToken,
        string subject,
        string body,
        int? relatedContentId,
        CancellationToken cancellationToken = default) =>
        // 1 = the server's free-text category; operators triage by subject and body.
        SendWithCookieAsync(
            HttpMethod.Post,
            "api/tickets",
            bearerToken,
            cancellationToken,
            new { subject, body, category = 1, relatedContentId });

    /// <summary>
    /// PUTs {"favorite": true|false} to the item's favorite route; the server's stored state is not
    /// read back.
    /// </summary>
    public Task<Result> SetFavoriteAsync(
        string bearerToken, int contentId, bool favorite, CancellationToken cancellationToken = default) =>
        SendWithCookieAsync(HttpMethod.Put, $"api/library/{contentId}/favorite", bearerToken, cancellationToken, new { favorite });

    /// <summary>
    /// Builds the GET and hands it to ReadCollectionsAsync; network exceptions thrown there are
    /// caught here.
    /// </summary>
    public async Task<Result<SiteCollections>> GetCollectionsAsync(
        string bearerToken, CancellationToken cancellationToken = default)
    {
        try
        {
            using var request = new HttpRequestMessage(HttpMethod.Get, "api/library/collections");
            request.Headers.Add("Cookie", $"{SessionCookieName}={bearerToken}");
            return await ReadCollectionsAsync(request, cancellationToken).ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException)
        {
            return Result.Failure<SiteCollections>(NetworkError());
        }
    }

    /// <summary>
    /// The collections document travels as a JSON string inside {"json": ...}, not as nested JSON.
    /// The reply is parsed exactly as for a GET, so the caller gets whatever collections and
    /// timestamp the server returns.
    /// </summary>
    public async Task<Result<SiteCollections>> SaveCollectionsAsync(
        string bearerToken, string json, CancellationToken cancellationToken = default)
    {
        try
        {
            using var request = new HttpRequestMessage(HttpMethod.Put, "api/library/collections")
            {
                Content = JsonContent.Create(new { json }, options: Json)
            };
            request.Headers.Add("Cookie", $"{SessionCookieName}={bearerToken}");
            return await ReadCollectionsAsync(request, cancellationToken).ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException)
        {
            return Result.Failure<SiteCollections>(NetworkError());
        }
    }

    /// <summary>
    /// Each entry is projected to contentId, totalMinutes and lastPlayedAtUtc, and ToList builds
    /// the list before sending; an empty list still sends {"games": []}.
    /// </summary>
    public Task<Result> SavePlaytimeAsync(
        string bearerToken, IReadOnlyList<SitePlaytimeEntry> games, CancellationToken cancellationToken = default) =>
        SendWithCookieAsync(
            HttpMethod.Put, "api/playtime", bearerToken, cancellationToken,
            new
            {
                games = games.Select(g => new
                {
                    contentId = g.ContentId,
                    totalMinutes = g.TotalMinutes,
                    lastPlayedAtUtc = g.LastPlayedAtUtc
                }).ToList()
            });

    /// <summary>
    /// Sends a request built and disposed by its caller. 401 and 403 map to "Account.Unauthorized",
    /// and other failures to the server's message under "Account.CollectionsFailed". JSON errors
    /// are handled here, while network exceptions propagate to the caller's catch.
    /// </summary>
    private async Task<Result<SiteCollections>> ReadCollectionsAsync(
        HttpRequestMessage request, CancellationToken cancellationToken)
    {
        using var response = await _httpClient.SendAsync(request, cancellationToken).ConfigureAwait(false);
        if (response.StatusCode is HttpStatusCode.Unauthorized or HttpStatusCode.Forbidden)
        {
            return Result.Failure<SiteCollections>(new Error("Account.Unauthorized", "نشست شما پایان یافته است. دوباره وارد شوید."));
        }

        if (!response.IsSuccessStatusCode)
        {
            return Result.Failure<SiteCollections>(
                await ServerErrorAsync(response, "Account.CollectionsFailed", cancellationToken).ConfigureAwait(false));
        }

        try
        {
            var body = await response.Content.ReadFromJsonAsync<CollectionsBody>(Json, cancellationToken).ConfigureAwait(false);
            // A missing json field defaults to "[]", an empty array document; a present timestamp
            // is marked UTC, and a missing one stays null.
            return Result.Success(new SiteCollections(
                body?.Json ?? "[]",
                body?.UpdatedAtUtc is { } updated ? DateTime.SpecifyKind(updated, DateTimeKind.Utc) : null));
        }
        catch (JsonException)
        {
            return Result.Failure<SiteCollections>(ApiErrors.InvalidResponse("malformed body"));
        }
    }

    /// <summary>
    /// Both read-marking calls are bodiless POSTs; this one puts the notification id in the path.
    /// </summary>
    public Task<Result> MarkNotificationReadAsync(string bearerToken, int id, CancellationToken cancellationToken = default) =>
        PostWithCookieAsync($"api/notifications/{id}/read", bearerToken, cancellationToken);

    public Task<Result> MarkAllNotificationsReadAsync(string bearerToken, CancellationToken cancellationToken = default) =>
        PostWithCookieAsync("api/notifications/read-all", bearerToken, cancellationToken);

    private Task<Result> PostWithCookieAsync(string path, string bearerToken, CancellationToken cancellationToken) =>
        SendWithCookieAsync(HttpMethod.Post, path, bearerToken, cancellationToken);

    /// <summary>
    /// Common path for calls that need no reply body: optional JSON content, the session cookie,
    /// and a three-way status mapping.
    /// </summary>
    private async Task<Result> SendWithCookieAsync(
        HttpMethod method,
        string path,
        string bearerToken,
        CancellationToken cancellationToken,
        object? body = null)
    {
        try
        {
            using var request = new HttpRequestMessage(method, path);
            // With no body the request carries no content at all, as for the add, remove and
            // mark-read calls.
            if (body is not null)
            {
                request.Content = JsonContent.Create(body, options: Json);
            }
            request.Headers.Add("Cookie", $"{SessionCookieName}={bearerToken}");
            using var response = await _httpClient.SendAsync(request, cancellationToken).ConfigureAwait(false);
            // Authorization failures are checked before IsSuccessStatusCode and give
            // "Account.UpdateFailed" with a fixed session message; any other non-2xx status
            // becomes an HTTP-code error, e.g. a 500 gives "HTTP 500".
            return response.StatusCode is HttpStatusCode.Unauthorized or HttpStatusCode.Forbidden
                ? Result.Failure(new Error("Account.UpdateFailed", "نشست شما پایان یافته است. دوباره وارد شوید."))
                : response.IsSuccessStatusCode
                    ? Result.Success()
                    : Result.Failure(ApiErrors.InvalidResponse($"HTTP {(int)response.StatusCode}"));
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException)
        {
            return Result.Failure(NetworkError());
        }
    }

    public async Task<Result<AccountProfileInfo>> GetProfileAsync(
        string bearerToken,
        CancellationToken cancellationToken = default)
    {
        try
        {
            // The session cookie is sent per request instead of via CookieContainer.
            using var request = new HttpRequestMessage(HttpMethod.Get, "api/me");
            request.Headers.Add("Cookie", $"{SessionCookieName}={bearerToken}");
            using var response = await _httpClient.SendAsync(request, cancellationToken).ConfigureAwait(false);
            // 401 or 403 gives "Account.Unauthorized", so callers can tell an ended session from
            // other failures.
            if (response.StatusCode is HttpStatusCode.Unauthorized or HttpStatusCode.Forbidden)
            {
                return Result.Failure<AccountProfileInfo>(new Error("Account.Unauthorized", "Session is no longer valid."));
            }

            if (!response.IsSuccessStatusCode)
            {
                return Result.Failure<AccountProfileInfo>(ApiErrors.InvalidResponse($"HTTP {(int)response.StatusCode}"));
            }

            // Missing fields become empty strings; the avatar is resolved to an absolute http or
            // https address, or null.
            var body = await response.Content.ReadFromJsonAsync<ProfileResponse>(Json, cancellationToken).ConfigureAwait(false);
            return Result.Success(new AccountProfileInfo(
                body?.DisplayName ?? string.Empty,
                ResolveAddress(body?.AvatarUrl),
                body?.MobileNumber ?? string.Empty));
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException)
        {
            return Result.Failure<AccountProfileInfo>(NetworkError());
        }
        catch (JsonException)
        {
            return Result.Failure<AccountProfileInfo>(ApiErrors.InvalidResponse("malformed body"));
        }
    }

    /// <summary>The client site serves its own /media files, so a relative application address is
    /// joined against its base; absolute addresses pass through unchanged.</summary>
    internal string? ResolveAddress(string? address)
    {
        // With no base address a relative path cannot be joined, so the result is null even for an
        // absolute address.
        if (string.IsNullOrWhiteSpace(address) || _httpClient.BaseAddress is null)
        {
            return null;
        }

        // Uri.TryCreate joins a relative address and keeps an absolute one. A leading slash
        // replaces the base's path, while a path without one is joined after the base's last
        // slash. Any result whose scheme is not http or https gives null.
        if (!Uri.TryCreate(_httpClient.BaseAddress, address.Trim(), out var uri)
            || uri.Scheme is not ("http" or "https"))
        {
            return null;
        }

        return uri.AbsoluteUri;
    }

    public async Task<Result<IReadOnlyList<PublicContentBox>>> GetContentBoxesAsync(
        int contentId,
        string bearerToken,
        CancellationToken cancellationToken = default)
    {
        try
        {
            using var request = new HttpRequestMessage(HttpMethod.Get, $"api/content/{contentId}");
            // Read the token per request: every ordinary call carries its own bearer token, so
            // one shared client must not remember the first user's identity.
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", bearerToken);

            using var response = await _httpClient.SendAsync(request, cancellationToken).ConfigureAwait(false);
            // Only 401 maps to the session error here; 403, like any failure other than 404, falls
            // through to the HTTP-code error.
            if (response.StatusCode == HttpStatusCode.Unauthorized)
            {
                return Result.Failure<IReadOnlyList<PublicContentBox>>(new Error("Account.Unauthorized", "نشست شما پایان یافته است. دوباره وارد شوید."));
            }

            if (response.StatusCode == HttpStatusCode.NotFound)
            {
                return Result.Failure<IReadOnlyList<PublicContentBox>>(new Error("Account.ContentNotFound", "این محتوا برای حساب شما در دسترس نیست."));
            }

            if (!response.IsSuccessStatusCode)
            {
                return Result.Failure<IReadOnlyList<PublicContentBox>>(ApiErrors.InvalidResponse($"HTTP {(int)response.StatusCode}"));
            }

            var body = await response.Content.ReadFromJsonAsync<ContentResponse>(Json, cancellationToken).ConfigureAwait(false);
            // A missing downloadBoxes array gives an empty list; each box keeps its title and its
            // purchase and download flags, and a missing links array gives a box with no links.
            var boxes = (body?.DownloadBoxes ?? [])
                .Select(b => new PublicContentBox(
                    b.Title ?? string.Empty,
                    b.IsPurchaseRequired,
                    b.CanDownload,
                    (b.Links ?? [])
                        // A link without its address would be a dead download entry; drop those
                        // rather than render one.
                        .Where(l => !string.IsNullOrWhiteSpace(l.Url))
                        .Select(l => new DownloadLink
                        {
                            Title = l.Title ?? string.Empty,
                            SizeMb = l.SizeMb,
                            Url = l.Url
                        })
                        .ToList()))
                .ToList();
            return Result.Success<IReadOnlyList<PublicContentBox>>(boxes);
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException)
        {
            return Result.Failure<IReadOnlyList<PublicContentBox>>(NetworkError());
        }
        catch (JsonException)
        {
            return Result.Failure<IReadOnlyList<PublicContentBox>>(ApiErrors.InvalidResponse("malformed body"));
        }
    }

    /// <summary>
    /// Only the auth cookie is accepted; its value is percent-encoded by the app host, hence the
    /// unescaping below. Any other cookie the server sets is ignored.
    /// </summary>
    internal static string? ReadSessionCookie(HttpResponseMessage response)
    {
        // With no Set-Cookie header at all, null sends the caller to the body fallback.
        if (!response.Headers.TryGetValues("Set-Cookie", out var headers))
        {
            return null;
        }

        const string Prefix = SessionCookieName + "=";
        // Matching is ordinal and case-sensitive on the exact name followed by "=", so a cookie
        // whose name only starts with the session name is skipped; the first match is returned and
        // later headers are not examined.
        foreach (var header in headers)
        {
            if (!header.StartsWith(Prefix, StringComparison.Ordinal))
            {
                continue;
            }

            var semicolon = header.IndexOf(';', StringComparison.Ordinal);
            // Takes the text between the prefix and the first semicolon, trimmed, then unescapes
            // it. For example "lorvedex_user_token=ab%2Bc; Path=/; HttpOnly" yields "ab+c". An
            // empty value gives null, so the caller falls back to the response body.
            var value = (semicolon >= 0 ? header[Prefix.Length..semicolon] : header[Prefix.Length..]).Trim();
            return value.Length == 0 ? null : Uri.UnescapeDataString(value);
        }

        return null;
    }

    /// <summary>
    /// One fixed error with code "Api.Network", used by every catch of HttpRequestException or
    /// TaskCanceledException in this class.
    /// </summary>
    private static Error NetworkError() =>
        new("Api.Network", "اتصال به سرور برقرار نشد. اینترنت خود را بررسی کنید و دوباره تلاش کنید.");

    /// <summary>The envelope the application host uses for refusals: <c>{ "error": "..." }</c>.
    /// The server names the problem in Persian, so the reason is shown as it arrives; the code
    /// only matters when the body is missing or unreadable.</summary>
    internal static async Task<Error> ServerErrorAsync(HttpResponseMessage response, string code, CancellationToken cancellationToken)
    {
        // Stays null unless the body parses and carries a non-empty error field.
        string? message = null;
        try
        {
            var body = await response.Content.ReadFromJsonAsync<ErrorResponse>(Json, cancellationToken).ConfigureAwait(false);
            message = body?.Error;
        }
        catch (Exception ex) when (ex is JsonException or NotSupportedException)
        {
            // Non-JSON body (proxy HTML, empty reply): fall through to the generic message.
        }

        // Without a server message the fallback text embeds the status, e.g. a 502 with an HTML
        // body puts 502 into the message; the given code is used either way.
        return new Error(code, string.IsNullOrWhiteSpace(message)
            ? $"درخواست انجام نشد (خطای {(int)response.StatusCode}). کمی بعد دوباره تلاش کنید."
            : message);
    }

    /// <summary>
    /// Fallback body of the sign-in routes; only Token is read here.
    /// </summary>
    private sealed record VerifyOtpResponse(string? Token, int UserId);

    /// <summary>
    /// Body of the unread-count route; a missing count binds as 0.
    /// </summary>
    private sealed record CountResponse(int Count);

    private sealed record NotificationPage(List<NotificationRow>? Items);

    /// <summary>
    /// CreatedAtUtc is a value type, so a reply without it binds to DateTime.MinValue rather than
    /// failing.
    /// </summary>
    private sealed record NotificationRow(
        int Id,
        string? Type,
        string? Title,
        string? Body,
        DateTime CreatedAtUtc,
        DateTime? ReadAtUtc);

    /// <summary>One <c>/api/library</c> row; the content is null once the catalogue entry was
    /// removed, and the client keeps such rows as placeholders rather than dropping the user's saved
    /// item.</summary>
    private sealed record LibraryRow(int ContentId, DateTime AddedAtUtc, bool IsFavorite, LibraryRowContent? Content);

    private sealed record LibraryRowContent(string? Title, string? PersianTitle, string? CoverImageUrl, int? ReleaseYear);

    /// <summary>
    /// Json holds the collections document as a string; either field may be absent.
    /// </summary>
    private sealed record CollectionsBody(string? Json, DateTime? UpdatedAtUtc);

    /// <summary><c>{ "error": "..." }</c> — the refusal envelope of the Site API's error handling,
    /// whose <c>Error</c> property serializes camelCased in that path.</summary>
    private sealed record ErrorResponse([property: JsonPropertyName("error")] string? Error);

    /// <summary>
    /// Every field is nullable, so a sparse profile reply still binds.
    /// </summary>
    private sealed record ProfileResponse(string? DisplayName, string? AvatarUrl, string? MobileNumber);

    private sealed record ContentResponse(List<BoxDto>? DownloadBoxes);

    /// <summary>
    /// The two flags bind as false when absent, and a null Links list is treated as empty by the
    /// caller.
    /// </summary>
    private sealed record BoxDto(string? Title, bool IsPurchaseRequired, bool CanDownload, List<LinkDto>? Links);

    /// <summary>
    /// SizeMb binds as 0 when absent; Url is nullable so that links without an address can be
    /// filtered out.
    /// </summary>
    private sealed record LinkDto(string? Title, double SizeMb, string? Url);
}
