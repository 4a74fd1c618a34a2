/*
 * Shows the header bell's unread badge by reading the count directly from the notification center.
 * Whenever the center reports a change, it re-raises the three count-based properties on the WPF
 * UI thread. The Toggle command forwards to the notification UI service to show or hide the panel.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using GalteNo.AppServices;
using GalteNo.Common.Formatting;
using GalteNo.UI.Services;

namespace GalteNo.UI.ViewModels;

/// <summary>دکمه‌ی زنگ تیتر با نشانِ عدد.</summary>
public sealed partial class NotificationBellViewModel : ObservableObject
{
    private readonly INotificationCenter _center;
    private readonly INotificationUi _ui;

    public NotificationBellViewModel(INotificationCenter center, INotificationUi ui)
    {
        _center = center;
        _ui = ui;
        _center.Changed += (_, _) => OnUi(() =>
        {
            OnPropertyChanged(nameof(UnreadCount));
            OnPropertyChanged(nameof(HasUnread));
            OnPropertyChanged(nameof(UnreadText));
        });
    }

    public int UnreadCount => _center.UnreadCount;
    public bool HasUnread => UnreadCount > 0;
    /// <summary>
    /// Caps the badge text: 150 unread shows as the formatted 99 followed by "+", while 42 shows as
    /// 42.
    /// </summary>
    public string UnreadText => UnreadCount > 99 ? PersianFormat.Number(99) + "+" : PersianFormat.Number(UnreadCount);

    [RelayCommand] private void Toggle() => _ui.TogglePanel();

    /// <summary>
    /// Runs the action inline when there is no application dispatcher or the caller is already on
    /// its thread; otherwise it queues the action without waiting.
    /// </summary>
    private static void OnUi(Action action)
    {
        var dispatcher = System.Windows.Application.Current?.Dispatcher;
        if (dispatcher is null || dispatcher.CheckAccess()) action();
        else _ = dispatcher.InvokeAsync(action);
    }
}
