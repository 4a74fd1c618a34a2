namespace GalteNo.Domain.Notifications;

/// <summary>
/// A single notification. Each notification carries its navigation target, plus the specific
/// Action/ActionArg it performs when clicked.
/// </summary>
public sealed record AppNotification(
    Guid Id,
    DateTime CreatedAtUtc,
    NotificationCategory Category,
    NotificationSeverity Severity,
    string Title,
    string Message,
    string? Details,
    string? ContentTitle,
    int? ContentId,
    NotificationTarget Target,
    bool IsRead = false,
    NotificationAction Action = NotificationAction.None,
    string? ActionArg = null,
    string? ExternalId = null);
