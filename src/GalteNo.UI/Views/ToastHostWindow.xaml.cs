/*
 * Shows toast notifications in a child window that stays at its owner's bottom-left corner. Show
 * follows the owner's move, resize and state events, after detaching from any earlier owner. It
 * then builds a toast from the current preferences, replaces or appends it, keeps only the newest
 * four and repositions the window. A single 50 ms dispatcher timer advances every toast and
 * dismisses each one whose Advance returns false. A dismissed toast waits 230 ms before it is
 * removed, and once the list is empty the timer stops and the window hides.
 */
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using GalteNo.AppServices;
using GalteNo.Domain.Notifications;
using GalteNo.UI.Services;
using GalteNo.UI.ViewModels;
using GalteNo.UI.Views.Modal;

namespace GalteNo.UI.Views;

/// <summary>
/// The child window that hosts toast notifications. It follows its owner and stays pinned to the
/// owner's bottom-left corner.
/// </summary>
public partial class ToastHostWindow
{
    /// <summary>
    /// Show drops toasts from the front of the list, the oldest, until no more than this many
    /// remain.
    /// </summary>
    private const int MaxVisible = 4;
    /// <summary>
    /// Serves as both the timer interval and the time passed to each toast's Advance per tick, so a
    /// toast's lifetime is counted in 50 ms steps.
    /// </summary>
    private static readonly TimeSpan Tick = TimeSpan.FromMilliseconds(50);

    private readonly INotificationUi _ui;
    private readonly INotificationPreferences _preferences;
    private readonly ObservableCollection<ToastViewModel> _toasts = [];
    private readonly System.Windows.Threading.DispatcherTimer _timer = new() { Interval = Tick };
    /// <summary>
    /// Holds the window currently being followed; it stays null until the first Show.
    /// </summary>
    private Window? _owner;

    public ToastHostWindow(INotificationUi ui, INotificationPreferences preferences)
    {
        InitializeComponent();
        _ui = ui;
        _preferences = preferences;
        // Binding the observable collection lets adds, replacements and removals reach the list as
        // they happen.
        ToastList.ItemsSource = _toasts;
        _timer.Tick += (_, _) => OnTick();
        // Top is computed from the owner's bottom minus ActualHeight, so a height change moves the
        // window to keep its bottom edge in place.
        SizeChanged += (_, _) => Reposition();
    }

    public void Show(Window owner, AppNotification notification)
    {
        // Events are rewired only when the owner changes, so repeated Show calls for the same
        // owner never subscribe the handlers twice.
        if (!ReferenceEquals(_owner, owner))
        {
            Detach();
            _owner = owner;
            Owner = owner;
            owner.LocationChanged += OnOwnerMoved;
            owner.SizeChanged += OnOwnerMoved;
            owner.StateChanged += OnOwnerMoved;
        }

        var preferences = _preferences.Current;
        var item = new NotificationItemViewModel(notification);
        var toast = new ToastViewModel(item, preferences.ToastSeconds, preferences.PersistentErrors);

        // A notification whose Id is already shown replaces that toast in place with a fresh one
        // instead of adding a duplicate.
        if (_toasts.FirstOrDefault(t => t.Item.Id == notification.Id) is { } existing)
        {
            _toasts[_toasts.IndexOf(existing)] = toast;
        }
        else
        {
            _toasts.Add(toast);
        }

        if (preferences.Sound)
        {
            (notification.Severity == NotificationSeverity.Error
                ? System.Media.SystemSounds.Hand
                : System.Media.SystemSounds.Asterisk).Play();
        }

        // Trimming runs after the add, so when four are shown and a fifth arrives, the toast at
        // index 0 is removed.
        while (_toasts.Count > MaxVisible)
        {
            _toasts.RemoveAt(0);
        }

        if (!IsVisible)
        {
            Show();
        }

        // The new content is measured first so that Reposition reads an up-to-date ActualHeight.
        UpdateLayout();
        Reposition();
        _timer.Start();
    }

    private void Detach()
    {
        if (_owner is null)
        {
            return;
        }

        _owner.LocationChanged -= OnOwnerMoved;
        _owner.SizeChanged -= OnOwnerMoved;
        _owner.StateChanged -= OnOwnerMoved;
    }

    private void OnOwnerMoved(object? sender, EventArgs e) => Reposition();

    /// <summary>
    /// For example, owner bounds with left 100 and bottom 800 and a window height of 200 give Left
    /// 112 and Top 588. When WindowBounds.Of yields no value, the position is left as it is.
    /// </summary>
    private void Reposition()
    {
        if (_owner is null)
        {
            return;
        }

        var bounds = WindowBounds.Of(_owner);
        if (!bounds.HasValue)
        {
            return;
        }

        const double inset = 12;
        Left = bounds.Value.Left + inset;
        Top = bounds.Value.Bottom - ActualHeight - inset;
    }

    private void OnTick()
    {
        // Toasts that are already closing are still advanced here, and Dismiss ignores them.
        foreach (var toast in _toasts.ToList())
        {
            if (!toast.Advance(Tick))
            {
                Dismiss(toast);
            }
        }

        // Toasts still in their exit delay keep the window up until their own removal timer
        // empties the list.
        if (_toasts.Count == 0)
        {
            _timer.Stop();
            Hide();
        }
    }

    /// <summary>Plays the exit transition, then removes the toast (once).</summary>
    private void Dismiss(ToastViewModel toast)
    {
        // Keeps a toast from getting a second removal timer when both a tick and a click dismiss
        // it.
        if (toast.IsClosing)
        {
            return;
        }

        toast.IsClosing = true;
        // Each dismissal gets its own one-shot timer, which leaves 230 ms for the exit transition
        // before the item leaves the list.
        var remove = new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromMilliseconds(230) };
        remove.Tick += (_, _) =>
        {
            remove.Stop();
            _toasts.Remove(toast);
            if (_toasts.Count == 0)
            {
                _timer.Stop();
                Hide();
            }
        };
        remove.Start();
    }

    /// <summary>
    /// Template elements carry their toast as DataContext, and any other sender yields null.
    /// </summary>
    private static ToastViewModel? ToastOf(object sender) =>
        (sender as FrameworkElement)?.DataContext as ToastViewModel;

    private void OnToastEnter(object sender, MouseEventArgs e)
    {
        if (ToastOf(sender) is { } toast)
        {
            toast.IsHovered = true;
        }
    }

    private void OnToastLeave(object sender, MouseEventArgs e)
    {
        if (ToastOf(sender) is { } toast)
        {
            toast.IsHovered = false;
        }
    }

    private void OnToastCloseClick(object sender, RoutedEventArgs e)
    {
        if (ToastOf(sender) is { } toast)
        {
            Dismiss(toast);
        }

        // The routed click is marked handled so that it goes no further.
        e.Handled = true;
    }

    private void OnToastActionClick(object sender, RoutedEventArgs e)
    {
        if (ToastOf(sender) is { } toast)
        {
            Dismiss(toast);
            // The toast is dismissed before its action runs.
            _ui.RunAction(toast.Item.Notification);
        }

        e.Handled = true;
    }

    private void OnToastClick(object sender, MouseButtonEventArgs e)
    {
        // A click on a toast that is already closing does nothing, so the detail view cannot open
        // twice.
        if (ToastOf(sender) is not { } toast || toast.IsClosing)
        {
            return;
        }

        Dismiss(toast);
        // Only items with more to show open the detail view; other toasts are just dismissed.
        if (toast.Item.HasMore)
        {
            _ui.OpenDetail(toast.Item.Notification);
        }
    }
}
