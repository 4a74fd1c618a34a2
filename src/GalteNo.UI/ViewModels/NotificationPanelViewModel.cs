/*
 * Builds the notification panel's rows from the notification center, applying a category filter,
 * an unread-only toggle and a text search. A day header is inserted each time the local date
 * changes between consecutive notifications. Rebuild runs at construction, whenever the filter,
 * unread flag or search text changes, and on every Changed event from the center, marshalled to
 * the UI thread. After each rebuild it re-raises the summary and count properties the view binds
 * to. Commands forward reading, deleting, opening and closing to the center and UI services, and
 * bulk clears go through a confirmation modal first.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using GalteNo.AppServices;
using GalteNo.Common.Formatting;
using GalteNo.Domain.Notifications;
using GalteNo.UI.Services;
using GalteNo.UI.Views.Modal;

namespace GalteNo.UI.ViewModels;

/// <summary>پنل اعلان‌ها: گروه‌بندی، جست‌وجو، فیلتر، پاک‌کردن.</summary>
public sealed partial class NotificationPanelViewModel : ObservableObject
{
    private readonly INotificationCenter _center;
    private readonly INotificationUi _ui;

    /// <summary>
    /// A null filter means all categories; setting it also notifies every Is* flag and
    /// HasCategoryFilter.
    /// </summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(IsAll), nameof(IsDownload), nameof(IsInstall), nameof(IsGame), nameof(IsSystem), nameof(IsAccount), nameof(HasCategoryFilter))]
    private NotificationCategory? _filter;
    [ObservableProperty] private string _searchText = string.Empty;
    [ObservableProperty] private bool _unreadOnly;
    [ObservableProperty] private bool _isClearMenuOpen;
    /// <summary>
    /// Counts matching notifications only, not the day headers added to Rows.
    /// </summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(IsEmpty))] private int _shownCount;

    partial void OnFilterChanged(NotificationCategory? value) => Rebuild();
    partial void OnUnreadOnlyChanged(bool value) => Rebuild();
    partial void OnSearchTextChanged(string value) => Rebuild();

    /// <summary>
    /// Holds NotificationGroupHeader and NotificationItemViewModel objects mixed in display order,
    /// which is why the element type is object.
    /// </summary>
    public ObservableCollection<object> Rows { get; } = new();

    public NotificationPanelViewModel(INotificationCenter center, INotificationUi ui)
    {
        _center = center;
        _ui = ui;
        _center.Changed += (_, _) => OnUi(Rebuild);
        Rebuild();
    }

    public int UnreadCount => _center.UnreadCount;
    public string UnreadText => UnreadCount <= 0 ? "همه خوانده شده" : PersianFormat.Number(UnreadCount) + " خوانده‌نشده";
    public bool IsEmpty => ShownCount == 0;
    public bool HasAny => _center.Items.Count > 0;
    /// <summary>
    /// Separates "nothing matches the current filters" from "the center holds no notifications at
    /// all".
    /// </summary>
    public string EmptyText => HasAny ? "اعلانی با این فیلتر نیست." : "هنوز اعلانی نیست.";

    public bool IsAll => Filter is null;
    public bool HasCategoryFilter => Filter is not null;
    public bool IsDownload => Filter == NotificationCategory.Download;
    public bool IsInstall => Filter == NotificationCategory.Install;
    public bool IsGame => Filter == NotificationCategory.Game;
    public bool IsAccount => Filter == NotificationCategory.Account;
    public bool IsSystem => Filter == NotificationCategory.System;

    /// <summary>
    /// A null category counts every item. These counts ignore the search text and the unread-only
    /// toggle, so they always reflect the center's totals.
    /// </summary>
    public int CountOf(NotificationCategory? category) =>
        _center.Items.Count(n => category is null || n.Category == category);

    public string AllCountText => PersianFormat.Number(CountOf(null));
    public string DownloadCountText => PersianFormat.Number(CountOf(NotificationCategory.Download));
    public string InstallCountText => PersianFormat.Number(CountOf(NotificationCategory.Install));
    public string GameCountText => PersianFormat.Number(CountOf(NotificationCategory.Game));
    public string SystemCountText => PersianFormat.Number(CountOf(NotificationCategory.System));
    public string AccountCountText => PersianFormat.Number(CountOf(NotificationCategory.Account));

    /// <summary>
    /// Any string that does not parse as a NotificationCategory resets the filter to all.
    /// </summary>
    [RelayCommand] private void SetFilter(string category) => Filter = Enum.TryParse<NotificationCategory>(category, out var c) ? c : null;
    [RelayCommand] private void ToggleUnreadOnly() => UnreadOnly = !UnreadOnly;
    [RelayCommand] private void MarkAllRead() => _center.MarkAllRead();

    private static bool Matches(AppNotification n, string search)
    {
        // Blank or whitespace-only search matches everything. Otherwise the trimmed text is
        // matched case-insensitively in the title, the message or the content title, and a null
        // content title counts as no match.
        if (string.IsNullOrWhiteSpace(search)) return true;
        var s = search.Trim();
        return n.Title.Contains(s, StringComparison.CurrentCultureIgnoreCase)
            || n.Message.Contains(s, StringComparison.CurrentCultureIgnoreCase)
            || (n.ContentTitle?.Contains(s, StringComparison.CurrentCultureIgnoreCase) ?? false);
    }

    [RelayCommand] private void ToggleClearMenu() => IsClearMenuOpen = !IsClearMenuOpen;

    [RelayCommand]
    private void ClearSome(string kind)
    {
        IsClearMenuOpen = false;
        // "Old" means created more than seven days before the current UTC time.
        var week = DateTime.UtcNow.AddDays(-7);
        // "Category" clearing uses the currently selected filter. With no filter set, that kind,
        // like any unknown kind, matches nothing and ends at the info modal.
        var category = Filter;
        Func<AppNotification, bool> predicate = kind switch
        {
            "Read" => n => n.IsRead,
            "Old" => n => n.CreatedAtUtc < week,
            "Category" when category is not null => n => n.Category == category,
            _ => _ => false,
        };
        // Counting first lets the confirmation state the exact number. The same predicate is then
        // handed to RemoveWhere, so the removal uses the same condition.
        var count = _center.Items.Count(predicate);
        if (count == 0)
        {
            MessageModal.Show("پاک‌کردن اعلان‌ها", "اعلانی با این شرط نیست.", MessageKind.Info, "باشه");
            return;
        }
        if (MessageModal.Confirm("پاک‌کردن اعلان‌ها", PersianFormat.Number(count) + " اعلان پاک می‌شود و برگشتی ندارد.", "پاک کن", "انصراف", danger: true))
            _center.RemoveWhere(predicate);
    }

    [RelayCommand]
    private void ClearAll()
    {
        IsClearMenuOpen = false;
        // An empty center returns silently, unlike ClearSome, which shows a modal when nothing
        // matches.
        if (_center.Items.Count == 0) return;
        if (MessageModal.Confirm("پاک‌کردن اعلان‌ها", "همه‌ی اعلان‌ها پاک می‌شوند و برگشتی ندارد.", "پاک کن", "انصراف", danger: true))
            _center.Clear();
    }

    [RelayCommand]
    private void Open(NotificationItemViewModel? item)
    {
        if (item is not null) _ui.OpenDetail(item.Notification);
    }

    [RelayCommand]
    private void Delete(NotificationItemViewModel? item)
    {
        if (item is not null) _center.Delete(item.Id);
    }

    [RelayCommand] private void Close() => _ui.ClosePanel();

    private static void OnUi(Action action)
    {
        var dispatcher = System.Windows.Application.Current?.Dispatcher;
        if (dispatcher is null || dispatcher.CheckAccess()) action();
        else _ = dispatcher.InvokeAsync(action);
    }

    private void Rebuild()
    {
        // Keeps the center's item order. A header is added whenever an item's local date differs
        // from the previous item's, so each date appears once only if that day's items are
        // adjacent.
        var filtered = _center.Items
            .Where(n => Filter is null || n.Category == Filter)
            .Where(n => !UnreadOnly || !n.IsRead)
            .Where(n => Matches(n, SearchText))
            .ToList();

        Rows.Clear();
        var today = DateTime.Now.Date;
        DateTime? currentDay = null;
        foreach (var notification in filtered)
        {
            // Converts to local time before taking the date, so grouping and the today/yesterday
            // labels follow the user's calendar day.
            var local = notification.CreatedAtUtc.ToLocalTime();
            var day = local.Date;
            if (currentDay != day)
            {
                currentDay = day;
                // Example: if today is the 10th, an item from the 9th gets the yesterday label,
                // and one from the 7th gets its day name plus the long date.
                var label = day == today ? "امروز" : day == today.AddDays(-1) ? "دیروز" : PersianFormat.DayName(day) + " " + PersianFormat.LongDate(day);
                Rows.Add(new NotificationGroupHeader(label));
            }
            Rows.Add(new NotificationItemViewModel(notification));
        }
        // Rows was rebuilt from scratch, so the summary and per-category properties computed from
        // the center are re-raised here by hand.
        ShownCount = filtered.Count;
        OnPropertyChanged(nameof(UnreadCount));
        OnPropertyChanged(nameof(UnreadText));
        OnPropertyChanged(nameof(HasAny));
        OnPropertyChanged(nameof(EmptyText));
        OnPropertyChanged(nameof(AllCountText));
        OnPropertyChanged(nameof(DownloadCountText));
        OnPropertyChanged(nameof(InstallCountText));
        OnPropertyChanged(nameof(GameCountText));
        OnPropertyChanged(nameof(SystemCountText));
        OnPropertyChanged(nameof(AccountCountText));
    }
}
