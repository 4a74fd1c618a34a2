/*
 * Row shape for one stored notification, matching the Notifications table column for column: a
 * Guid key, UTC creation time, required text fields, and optional links to a game by id and title.
 */
namespace GalteNo.Storage.Entities;

/// <summary>
/// A stored notification. Category, Severity, Target and Action hold enum names, not numbers.
/// </summary>
internal sealed class NotificationEntity
{
    public Guid Id { get; set; }
    public DateTime CreatedAtUtc { get; set; }
    public string Category { get; set; } = string.Empty;
    public string Severity { get; set; } = string.Empty;
    public string Title { get; set; } = string.Empty;
    public string Message { get; set; } = string.Empty;
    public string? Details { get; set; }
    public string? ContentTitle { get; set; }
    /// <summary>
    /// Nullable, and no foreign key backs it, so any game id or none is accepted.
    /// </summary>
    public int? ContentId { get; set; }
    public string Target { get; set; } = string.Empty;
    public bool IsRead { get; set; }
    public string Action { get; set; } = string.Empty;
    public string? ActionArg { get; set; }
    public string? ExternalId { get; set; }
}
