using GalteNo.Domain.Notifications;

namespace GalteNo.AppServices;

/// <summary>
/// A notification to publish, before the centre stores it as an <see cref="AppNotification"/>.
/// </summary>
/// <param name="ExternalId">Dedup key: a draft whose key is already stored updates nothing and adds nothing.</param>
/// <param name="MergeKey">Drafts with one key inside the merge window fold into one item that counts them.</param>
/// <param name="Quiet">Stored and listed, but not raised as a toast.</param>
/// <param name="CreatedAtUtc">When the item happened; now when null.</param>
public sealed record NotificationDraft(
    NotificationCategory Category,
    NotificationSeverity Severity,
    string Title,
    string Message,
    string? Details = null,
    string? ContentTitle = null,
    int? ContentId = null,
    NotificationTarget Target = NotificationTarget.None,
    NotificationAction Action = NotificationAction.None,
    string? ActionArg = null,
    string? ExternalId = null,
    string? MergeKey = null,
    bool Quiet = false,
    DateTime? CreatedAtUtc = null);
