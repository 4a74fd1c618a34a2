/*
 * Shows published notifications as launcher toasts and system tray balloons, opens their detail,
 * panel and follow-up actions, and posts notices when the connection drops and returns. Start
 * subscribes once to the notification center and to connectivity changes, and each published
 * notification is moved onto the UI thread before Deliver runs. Deliver works out whether the main
 * window is visible and in use and whether a game is running, then lets NotificationDeliveryRules
 * pick the channels. The panel and its scrim are held in fields so that TogglePanel can open and
 * close them, and the Closed handler clears both. Services fetched with GetService may be absent,
 * and each such use then does nothing.
 */
using System.Diagnostics;
using System.Windows;
using GalteNo.AppServices;
using GalteNo.Domain.Notifications;
using GalteNo.UI.ViewModels;
using GalteNo.UI.Views;
using GalteNo.UI.Views.Modal;
using Microsoft.Extensions.DependencyInjection;
using System;
using System.Linq;

namespace GalteNo.UI.Services;

/// <summary>
/// Puts notifications in front of the account as in-launcher toasts or operating
/// system balloons, as the delivery rules decide, and opens the notification panel.
/// </summary>
internal sealed class NotificationPresenter : INotificationUi
{
    private readonly INotificationCenter _center;
    private readonly INotificationPreferences _preferences;
    private readonly IServiceProvider _provider;

    /// <summary>
    /// The toast host is created on first use and reused after that. The panel and scrim are
    /// non-null only while the panel is open.
    /// </summary>
    private ToastHostWindow? _toasts;
    private NotificationPanelWindow? _panel;
    private ScrimWindow? _scrim;
    private bool _started;
    /// <summary>
    /// Set when the connection-lost notice is posted, so each outage gives at most one lost notice
    /// and one matching restored notice.
    /// </summary>
    private bool _connectionLostSaid;

    public NotificationPresenter(
        INotificationCenter center,
        INotificationPreferences preferences,
        IServiceProvider provider)
    {
        _center = center;
        _preferences = preferences;
        _provider = provider;
    }

    public void Start()
    {
        // Repeated calls return early, so the handlers are attached only once and each
        // notification is delivered once.
        if (_started)
        {
            return;
        }
        _started = true;
        // Published may be raised off the UI thread, and OnUi moves Deliver onto the dispatcher
        // before any window is touched.
        _center.Published += (_, notification) => OnUi(() => Deliver(notification));
        WatchConnection();
    }

    public void OpenDetail(AppNotification notification)
    {
        // Opening the detail marks the notification read even if the window is then closed without
        // a choice.
        _center.MarkRead(notification.Id);
        var window = new NotificationDetailWindow(notification);
        ModalWindow.PlaceOver(window);
        // The choices are read after PlaceOver returns and applied in order: delete, then run the
        // action, then close the panel and go to the target.
        if (window.DeleteRequested)
        {
            _center.Delete(notification.Id);
        }
        if (window.RunActionRequested)
        {
            RunAction(notification);
        }
        if (window.GoToTarget)
        {
            ClosePanel();
            GoTo(notification);
        }
    }

    public void RunAction(AppNotification notification)
    {
        _center.MarkRead(notification.Id);
        switch (notification.Action)
        {
            // Play needs a ContentId, and a missing title is passed as an empty string. The
            // returned task is not awaited.
            case NotificationAction.PlayGame when notification.ContentId is { } gameId:
                _provider.GetService<IGameLaunchActions>()?
                    .PlayAsync(gameId, notification.ContentTitle ?? string.Empty);
                break;
            // Retry runs only when ActionArg parses as a Guid task id, and the user is then taken
            // to Downloads. Other actions only mark the notification read.
            case NotificationAction.RetryInstall
                when Guid.TryParse(notification.ActionArg, out var taskId):
                _provider.GetService<IGameLifecycleService>()?.RetryAsync(taskId);
                _provider.GetService<INavigationService>()?.NavigateToDownloads();
                break;
        }
    }

    public void TogglePanel()
    {
        if (_panel is not null)
        {
            ClosePanel();
            return;
        }
        var main = _provider.GetService<MainWindow>();
        // A hidden main window gives no panel at all, so a toggle does nothing then.
        if (main is null || !main.IsVisible)
        {
            return;
        }
        // The scrim covers the main window and closes the panel when clicked. The cast lets main
        // stand in as owner when no scrim is returned.
        _scrim = ScrimWindow.Cover(main, ClosePanel);
        _panel = new NotificationPanelWindow(new NotificationPanelViewModel(_center, this))
        {
            Owner = (Window?)_scrim ?? main
        };
        // Clearing the fields here, and not in ClosePanel, means that only a finished close lets
        // the next toggle open a fresh panel.
        _panel.Closed += (_, _) =>
        {
            _scrim?.Close();
            _scrim = null;
            _panel = null;
            main.Activate();
        };
        _panel.OpenFrom(main);
    }

    public void ClosePanel() => _panel?.CloseAnimated();

    // ---- delivery ---------------------------------------------------

    private void Deliver(AppNotification notification)
    {
        var main = _provider.GetService<MainWindow>();
        // A minimized main window counts as not visible.
        var mainVisible = main is not null
            && main.IsVisible
            && main.WindowState != WindowState.Minimized;
        // Visible is not the same as handling input; mirror the tray tip's own rule.
        var mainHandling = mainVisible
            && Application.Current.Windows.OfType<Window>().Any(w => w.IsActive);

        var session = _provider.GetService<IPlaySessionService>();
        // A game counts as running when the play session reports at least one running content id.
        // Without the service, it counts as not running.
        var gameRunning = session is not null && session.GetRunningContentIds().Count > 0;

        var rule = NotificationDeliveryRules.Decide(
            notification.Category,
            notification.Severity,
            mainVisible,
            mainHandling,
            gameRunning,
            _preferences.Current);

        // Toasts need a main window to anchor to, so an in-launcher delivery is dropped when there
        // is none.
        if (rule.InLauncher && main is not null)
        {
            _toasts ??= new ToastHostWindow(this, _preferences);
            _toasts.Show(main, notification);
        }

        if (rule.Windows)
        {
            // The balloon goes through the main window too, so it is skipped when main is null.
            // Success and Info both map to the Info icon.
            main?.ShowTrayNotification(
                notification.Title,
                notification.Message,
                notification.Severity switch
                {
                    NotificationSeverity.Warning => System.Windows.Forms.ToolTipIcon.Warning,
                    NotificationSeverity.Error => System.Windows.Forms.ToolTipIcon.Error,
                    _ => System.Windows.Forms.ToolTipIcon.Info
                },
                onClick: () => OpenDetail(notification));
        }
    }

    // ---- connectivity -----------------------------------------------

    private void WatchConnection()
    {
        var connectivity = _provider.GetService<IConnectivityService>();
        if (connectivity is null)
        {
            // Without a connectivity service, no connection notices are ever posted.
            return;
        }
        // The handler is async and nothing awaits it, so errors are caught inside it and logged by
        // exception type name only.
        connectivity.StateChanged += async (_, state) =>
        {
            try
            {
                if (state == ConnectivityState.Offline)
                {
                    var downloads = _provider.GetService<IDownloadManagerService>();
                    // A lost-connection notice is posted only when some download is Active or
                    // Queued. Going offline with nothing pending posts nothing, and the later
                    // Online then posts nothing either.
                    var pending = downloads is not null
                        && (await downloads.GetAllAsync())
                            .Any(t => t.Status is "Active" or "Queued");

                    if (pending && !_connectionLostSaid)
                    {
                        _connectionLostSaid = true;
                        _center.Publish(new NotificationDraft(
                            NotificationCategory.System,
                            NotificationSeverity.Warning,
                            "اتصال اینترنت قطع شد",
                            "دانلودها منتظر برقراری اتصال می‌مانند و خودشان ادامه پیدا می‌کنند.",
                            null,
                            null,
                            null,
                            NotificationTarget.Downloads));
                    }
                }
                else if (state == ConnectivityState.Online && _connectionLostSaid)
                {
                    // The flag is reset before publishing, so a second Online event in a row posts
                    // no duplicate notice.
                    _connectionLostSaid = false;
                    _center.Publish(new NotificationDraft(
                        NotificationCategory.System,
                        NotificationSeverity.Success,
                        "اتصال اینترنت برقرار شد",
                        "دانلودها ادامه پیدا می‌کنند.",
                        null,
                        null,
                        null,
                        NotificationTarget.Downloads));
                }
            }
            catch (Exception error) when (error is not OperationCanceledException)
            {
                Trace.TraceWarning("Connection notice failed: " + error.GetType().Name);
            }
        };
    }

    // ---- misc -------------------------------------------------------

    private void GoTo(AppNotification notification)
    {
        var nav = _provider.GetService<INavigationService>();
        switch (notification.Target)
        {
            case NotificationTarget.Downloads:
                nav?.NavigateToDownloads();
                break;
            case NotificationTarget.InstalledGames:
                nav?.NavigateToInstalledGames();
                break;
            // Game details are opened only when the notification carries a ContentId. Targets with
            // no case here do nothing.
            case NotificationTarget.GameDetails when notification.ContentId is { } id:
                nav?.NavigateToGameDetails(id);
                break;
            case NotificationTarget.Settings:
                nav?.NavigateToSettings();
                break;
            case NotificationTarget.Updates:
                nav?.NavigateToUpdates();
                break;
            case NotificationTarget.SiteNotifications:
                // Site notifications and support tickets are account web paths. They pass the
                // sign-in gate and land on the dashboard in Big Picture.
                nav?.NavigateToAccountPath("/dashboard/notifications");
                break;
            case NotificationTarget.SupportTickets:
                nav?.NavigateToAccountPath("/dashboard/tickets");
                break;
        }
    }

    private static void OnUi(Action action)
    {
        var dispatcher = Application.Current?.Dispatcher;
        // With no application dispatcher, or when already on the UI thread, the action runs
        // inline. Otherwise it is queued and runs after the caller returns.
        if (dispatcher is null || dispatcher.CheckAccess())
        {
            action();
        }
        else
        {
            dispatcher.InvokeAsync(action);
        }
    }
}
