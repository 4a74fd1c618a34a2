/*
 * Runs the countdown for a single toast notification: a caller advances it by time steps and
 * removes it when Advance returns false. Progress falls from 1 to 0 for binding.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using GalteNo.Domain.Notifications;

namespace GalteNo.UI.ViewModels;

public sealed partial class ToastViewModel : ObservableObject
{
    private readonly TimeSpan _duration;
    private TimeSpan _elapsed;
    [ObservableProperty] private double _progress = 1;
    [ObservableProperty] private bool _isClosing;

    public ToastViewModel(NotificationItemViewModel item, int seconds = 6, bool persistentErrors = true)
    {
        Item = item;
        // Only error toasts can be persistent, and only when persistentErrors is set; a persistent
        // toast never counts down.
        IsPersistent = persistentErrors && item.Notification.Severity == NotificationSeverity.Error;
        // Error toasts last twice as long, for example 12 s with the default of 6.
        _duration = TimeSpan.FromSeconds(item.Notification.Severity == NotificationSeverity.Error ? seconds * 2 : seconds);
    }

    public bool IsPersistent { get; }
    public bool ShowsCountdown => !IsPersistent;
    public NotificationItemViewModel Item { get; }
    public bool IsHovered { get; set; }

    public bool Advance(TimeSpan step)
    {
        // True means the toast should stay; closing or persistent toasts return true without
        // moving time.
        if (IsClosing || IsPersistent) return true;
        if (!IsHovered) _elapsed += step;
        // The timer pauses while hovered; for example, 3 s elapsed of 6 gives a Progress of 0.5.
        Progress = Math.Clamp(1 - (_elapsed / _duration), 0, 1);
        return _elapsed < _duration;
    }
}
