/*
 * Turns a domain notification into the icon, labels and flags a notification list binds to.
 * NotificationVisuals holds pure switch mappings from severity, category, target and action to a
 * symbol or fixed text label. NotificationItemViewModel wraps one AppNotification and exposes
 * read-only properties computed through those mappings; only the read flag is held as its own
 * observable state. NotificationGroupHeader carries a title for a group row.
 */
using System;
using CommunityToolkit.Mvvm.ComponentModel;
using GalteNo.Common.Formatting;
using GalteNo.Domain.Notifications;
using Wpf.Ui.Controls;

namespace GalteNo.UI.ViewModels;

public static class NotificationVisuals
{
    /// <summary>
    /// Severity is checked before category, so a Warning or Error always gets its severity icon.
    /// For example, an Error about a Download shows ErrorCircle24 rather than ArrowDownload24.
    /// </summary>
    public static SymbolRegular IconFor(AppNotification notification) => notification.Severity switch
    {
        NotificationSeverity.Warning => SymbolRegular.Warning24,
        NotificationSeverity.Error => SymbolRegular.ErrorCircle24,
        _ => notification.Category switch
        {
            NotificationCategory.Download => SymbolRegular.ArrowDownload24,
            NotificationCategory.Install => SymbolRegular.CheckmarkCircle24,
            NotificationCategory.Game => SymbolRegular.Games24,
            NotificationCategory.Account => SymbolRegular.Person24,
            _ => SymbolRegular.Info24,
        },
    };

    public static string CategoryText(NotificationCategory category) => category switch
    {
        NotificationCategory.Download => "دانلود",
        NotificationCategory.Install => "نصب",
        NotificationCategory.Game => "بازی",
        NotificationCategory.Account => "حساب",
        _ => "سیستم",
    };

    /// <summary>
    /// None and any unmatched target give an empty string, so no fallback label appears.
    /// </summary>
    public static string TargetText(NotificationTarget target) => target switch
    {
        NotificationTarget.Downloads => "رفتن به دانلودها",
        NotificationTarget.InstalledGames => "رفتن به کتابخانه",
        NotificationTarget.GameDetails => "مشاهده‌ی بازی",
        NotificationTarget.Settings => "رفتن به تنظیمات",
        NotificationTarget.Updates => "رفتن به به‌روزرسانی",
        NotificationTarget.SiteNotifications => "اعلان‌های سایت",
        _ => string.Empty,
    };

    /// <summary>
    /// Any action other than PlayGame or RetryInstall yields an empty string.
    /// </summary>
    public static string ActionText(NotificationAction action) => action switch
    {
        NotificationAction.PlayGame => "اجرا",
        NotificationAction.RetryInstall => "تلاش دوباره",
        _ => string.Empty,
    };
}

public sealed partial class NotificationItemViewModel : ObservableObject
{
    public NotificationItemViewModel(AppNotification notification)
    {
        Notification = notification;
        // The read flag is seeded from the notification once, then kept in this view model as
        // observable state.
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
    /// Recomputed against DateTime.Now on each read, so the relative text only changes when a
    /// binding re-reads it; nothing raises a change for it.
    /// </summary>
    public string TimeText => PersianFormat.Relative(Notification.CreatedAtUtc.ToLocalTime(), DateTime.Now);

    public string ActionText => NotificationVisuals.ActionText(Notification.Action);

    public bool HasAction => Notification.Action != NotificationAction.None;

    /// <summary>
    /// True when Details holds non-blank text or the notification has any target other than None.
    /// </summary>
    public bool HasMore => !string.IsNullOrWhiteSpace(Notification.Details) || Notification.Target != NotificationTarget.None;

    /// <summary>
    /// The toolkit generates an IsRead property from this field. It is the only property here that
    /// raises change notification.
    /// </summary>
    [ObservableProperty]
    private bool _isRead;
}

public sealed record NotificationGroupHeader(string Title);
