/*
 * Declares the asynchronous account API contract: sign-in, notifications, library, collections,
 * playtime, profile, content boxes and tickets. Every member returns a Result that carries either
 * a success value or an Error. Most members take a bearer token string, so a caller first obtains
 * one, for example from SignInWithPasswordAsync, and passes it on. Three members have default
 * bodies that return an already completed failed Result with a NotSupported error code, so an
 * implementation that does not override them reports failure rather than throwing.
 */
using GalteNo.Common.Results;

namespace GalteNo.Api;

public interface IPublicAccountApiClient
{
    /// <summary>
    /// Returns a Result with no value, so the caller learns only success or the Error.
    /// </summary>
    Task<Result> RequestOtpAsync(string mobile, CancellationToken cancellationToken = default);

    /// <summary>
    /// Success carries a string value, the same result shape that SignInWithPasswordAsync uses for
    /// its session token.
    /// </summary>
    Task<Result<string>> VerifyOtpAsync(string mobile, string code, CancellationToken cancellationToken = default);

    /// <summary>Signs in with the account's password instead of a code; the result carries the session token.</summary>
    Task<Result<string>> SignInWithPasswordAsync(string mobile, string password, CancellationToken cancellationToken = default);

    /// <summary>
    /// Carries only an int rather than the notifications themselves, so it is a lighter call than
    /// GetNotificationsAsync.
    /// </summary>
    Task<Result<int>> GetUnreadNotificationsAsync(string bearerToken, CancellationToken cancellationToken = default);

    /// <summary>
    /// pageSize is handed to the implementation as given; the contract itself sets no range for it.
    /// </summary>
    Task<Result<IReadOnlyList<SiteNotification>>> GetNotificationsAsync(
        string bearerToken,
        int pageSize,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// id is a SiteNotification.Id as returned by GetNotificationsAsync;
    /// MarkAllNotificationsReadAsync covers every notification in one call.
    /// </summary>
    Task<Result> MarkNotificationReadAsync(string bearerToken, int id, CancellationToken cancellationToken = default);

    Task<Result> MarkAllNotificationsReadAsync(string bearerToken, CancellationToken cancellationToken = default);

    Task<Result<IReadOnlyList<SiteLibraryItem>>> GetLibraryAsync(string bearerToken, CancellationToken cancellationToken = default);

    Task<Result> AddToLibraryAsync(string bearerToken, int contentId, CancellationToken cancellationToken = default);

    /// <summary>
    /// favorite is a bool, so a single call either sets or clears the flag rather than toggling it.
    /// </summary>
    Task<Result> SetFavoriteAsync(
        string bearerToken,
        int contentId,
        bool favorite,
        CancellationToken cancellationToken = default);

    Task<Result<SiteCollections>> GetCollectionsAsync(string bearerToken, CancellationToken cancellationToken = default);

    /// <summary>
    /// Takes the collections as a raw JSON string but returns a SiteCollections value, the same
    /// type that GetCollectionsAsync yields.
    /// </summary>
    Task<Result<SiteCollections>> SaveCollectionsAsync(
        string bearerToken,
        string json,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// All entries are sent in a single call as a read-only list.
    /// </summary>
    Task<Result> SavePlaytimeAsync(
        string bearerToken,
        IReadOnlyList<SitePlaytimeEntry> games,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// contentId is the same kind of id that AddToLibraryAsync and SetFavoriteAsync take.
    /// </summary>
    Task<Result> RemoveFromLibraryAsync(string bearerToken, int contentId, CancellationToken cancellationToken = default);

    Task<Result<AccountProfileInfo>> GetProfileAsync(string bearerToken, CancellationToken cancellationToken = default);

    /// <summary>
    /// فهرست باکس‌های یک بازی.
    /// </summary>
    Task<Result<IReadOnlyList<PublicContentBox>>> GetContentBoxesAsync(
        int contentId,
        string? bearerToken,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// لیست بازی‌های یک دسته/تگ بر اساس کلید و مقدار.
    /// </summary>
    Task<Result<IReadOnlyList<SiteGameSummary>>> GetGamesByTermAsync(
        string key,
        string value,
        CancellationToken cancellationToken = default)
        => Task.FromResult(Result.Failure<IReadOnlyList<SiteGameSummary>>(
            new Error("Content.NotSupported", "فهرست بازی‌های دسته در این نسخه پشتیبانی نمی‌شود.")));

    /// <summary>
    /// فهرست تیکت‌های پشتیبانی کاربر.
    /// </summary>
    Task<Result<IReadOnlyList<SiteTicket>>> GetTicketsAsync(
        string bearerToken,
        int pageSize,
        CancellationToken cancellationToken = default)
        => Task.FromResult(Result.Failure<IReadOnlyList<SiteTicket>>(
            new Error("Ticket.NotSupported", "فهرست تیکت‌ها در این نسخه پشتیبانی نمی‌شود.")));

    /// <summary>
    /// ثبت تیکت پشتیبانی جدید.
    /// </summary>
    Task<Result> CreateTicketAsync(
        string bearerToken,
        string subject,
        string body,
        int? relatedContentId,
        CancellationToken cancellationToken = default)
        => Task.FromResult(Result.Failure(new Error("Ticket.NotSupported", "ارسال تیکت در این نسخه پشتیبانی نمی‌شود.")));
}
