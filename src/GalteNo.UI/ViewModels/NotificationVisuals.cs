/*
 * Maps notifications to Persian labels and Fluent icons, and wraps each notification in a row
 * view-model whose properties read through to the wrapped notification on each access. Only the
 * read flag is kept apart, as an observable copy taken at construction, so the view can toggle it
 * without writing back to the notification.
 */
using GalteNo.Common.Formatting;
using GalteNo.Domain.Notifications;
using Wpf.Ui.Controls;

namespace GalteNo.UI.ViewModels;

/// <summary>
/// Pure presentation mapping for notification rows.
/// </summary>
public static class NotificationVisuals
{
    /// <summary>
    /// Any category without its own case, including enum values added later, falls back to the
    /// system label.
    /// </summary>
    public static string CategoryText(NotificationCategory category)
        => category switch
        {
            NotificationCategory.Download => "دانلود",
            NotificationCategory.Install => "نصب",
            NotificationCategory.Game => "بازی",
            NotificationCategory.Account => "حساب",
            _ => "سیستم",
        };

    /// <summary>
    /// Severity is checked before category, so a Warning about a download shows the warning icon;
    /// Success and other severities fall through to the category icon.
    /// </summary>
    public static SymbolRegular IconFor(AppNotification notification)
    {
        if (notification.Severity == NotificationSeverity.Warning) return SymbolRegular.Warning24;
        if (notification.Severity == NotificationSeverity.Error) return SymbolRegular.ErrorCircle24;
        return notification.Category switch
        {
            NotificationCategory.Download => SymbolRegular.ArrowDownload24,
            NotificationCategory.Install => SymbolRegular.BoxArrowDown24,
            NotificationCategory.Game => SymbolRegular.Games24,
            NotificationCategory.Account => SymbolRegular.Key24,
            _ => SymbolRegular.Info24,
        };
    }

    /// <summary>
    /// A target with no case, like an action with no case in ActionText, yields an empty string
    /// rather than a label.
    /// </summary>
    public static string TargetText(NotificationTarget target) => target switch
    {
        NotificationTarget.Downloads => "رفتن به دانلودها",
        NotificationTarget.Library => "رفتن به کتابخانه",
        NotificationTarget.GameDetail => "مشاهده\u200Cی بازی",
        NotificationTarget.Settings => "رفتن به تنظیمات",
        NotificationTarget.NotificationCenter => "اعلان\u200Cهای سایت",
        _ => string.Empty,
    };

    public static string ActionText(NotificationAction action) => action switch
    {
        NotificationAction.Play => "اجرا",
        NotificationAction.Retry => "تلاش دوباره",
        _ => string.Empty,
    };
}

/// <summary>
/// Row VM.
/// </summary>
public sealed partial class NotificationItemViewModel : ObservableObject
{
    public NotificationItemViewModel(AppNotification notification)
    {
        Notification = notification;
        // Seeded once here, so a later change to the notification's IsRead is not picked up by
        // this field.
        _isRead = notification.IsRead;
    }

    public AppNotification Notification { get; }
    public Guid Id => Notification.Id;
    public string Title => Notification.Title;
    public string Message => Notification.Message;
    public SymbolRegular Icon => NotificationVisuals.IconFor(Notification);
    public string CategoryText => NotificationVisuals.CategoryText(Notification.Category);
    public bool IsError => Notification.Severity == NotificationSeverity.Error;
    public bool IsWarning => Notification.Severity == NotificationSeverity.Warning;
    public bool IsSuccess => Notification.Severity == NotificationSeverity.Success;
    /// <summary>
    /// Computed against the current clock on each read, so the text refreshes only when the binding
    /// reads it again.
    /// </summary>
    public string TimeText => PersianFormat.Relative(Notification.CreatedAtUtc.ToLocalTime(), DateTime.Now);
    public string ActionText => NotificationVisuals.ActionText(Notification.Action);
    public bool HasAction => Notification.Action != NotificationAction.None;
    /// <summary>
    /// True when the details are not blank or when any navigation target is set, even if the
    /// details are empty.
    /// </summary>
    public bool HasMore =>
        !string.IsNullOrWhiteSpace(Notification.Details)
        || Notification.Target != NotificationTarget.None;

    [ObservableProperty]
    private bool _isRead;
}
