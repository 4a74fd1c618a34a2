/*
 * Declares immutable records that carry game summaries, tickets, notifications and profile data
 * returned through the account API client.
 */
namespace GalteNo.Api;

/// <summary>
/// ReleaseYear and Genres are optional and default to null when omitted.
/// </summary>
public sealed record SiteGameSummary(
    int Id,
    string Title,
    string PersianTitle,
    string CoverImageUrl,
    int? ReleaseYear = null,
    IReadOnlyList<string>? Genres = null);

public sealed record SiteTicket(int Id, string Subject, string Status, DateTime CreatedAtUtc, DateTime? UpdatedAtUtc);

public sealed record SiteNotification(
    int Id,
    string Type,
    string Title,
    string Body,
    DateTime CreatedAtUtc,
    DateTime? ReadAtUtc);

public sealed record AccountProfileInfo(string DisplayName, string AvatarUrl, string Mobile);
