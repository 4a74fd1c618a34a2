/*
 * Shows the notifications published by the notification center as launcher toasts, Windows tray
 * popups, a slide-out panel over a dimming scrim, and a detail dialog. Start subscribes once to
 * Published and brings each notification onto the UI dispatcher. NotificationDeliveryRules then
 * decides where it appears, based on window visibility, focus, whether a game is running, and
 * preferences. Start also watches connectivity, to publish one loss notice and one matching
 * restore notice while downloads are pending. Opening a detail or running an action marks the
 * notification read, and the detail dialog can delete it, run its action, or close the panel and
 * navigate to its target.
 */
using System.Diagnostics;
using System.Windows;
using System.Windows.Threading;
using Microsoft.Extensions.DependencyInjection;
using GalteNo.AppServices;
using GalteNo.Domain.Notifications;
using GalteNo.UI.Views;
using GalteNo.UI.Views.Modal;

namespace GalteNo.UI.Services
{
    /// <summary>
    /// Puts notifications on screen: one shared toast host in the launcher window, a
    /// per-window panel, a detail modal, and Windows tray popups.
    /// </summary>
    internal sealed class NotificationPresenter : INotificationUi
    {
        private readonly INotificationCenter _center;
        private readonly INotificationPreferences _preferences;
        private readonly IServiceProvider _provider;

        /// <summary>
        /// Created on the first in-launcher delivery and reused for every later toast.
        /// </summary>
        private ToastHostWindow? _toasts;
        /// <summary>
        /// Non-null while the panel is open. The panel's Closed handler clears it, and TogglePanel
        /// checks it to choose between opening and closing.
        /// </summary>
        private NotificationPanelWindow? _panel;
        private ScrimWindow? _scrim;
        /// <summary>
        /// Prevents a second Start from subscribing again and delivering each notification twice.
        /// </summary>
        private bool _started;
        /// <summary>
        /// Set when the loss notice is published and cleared when the restore notice is published.
        /// This gives one loss notice per outage, and a restore notice only after a loss was
        /// announced.
        /// </summary>
        private bool _connectionLostSaid;

        public NotificationPresenter(INotificationCenter center, INotificationPreferences preferences, IServiceProvider provider)
        {
            _center = center;
            _preferences = preferences;
            _provider = provider;
        }

        public void Start()
        {
            if (_started)
            {
                return;
            }

            _started = true;
            // Published may be raised off the UI thread, and the windows used by Deliver must be
            // touched on the dispatcher thread.
            _center.Published += (_, notification) => OnUi(() => Deliver(notification));
            WatchConnection();
        }

        public void OpenDetail(AppNotification notification)
        {
            _center.MarkRead(notification.Id);
            NotificationDetailWindow window = new(notification);
            // The window's choice flags are read as soon as PlaceOver returns. Delete, the action
            // and navigation are checked in that order, and more than one can apply.
            ModalWindow.PlaceOver(window);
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

        /// <summary>
        /// Any action other than these two only marks the notification read. Services are looked up
        /// with GetService, so a missing service quietly skips the step, and the async calls are
        /// not awaited.
        /// </summary>
        public void RunAction(AppNotification notification)
        {
            _center.MarkRead(notification.Id);
            switch (notification.Action)
            {
                case NotificationAction.PlayGame:
                    if (notification.ContentId is { } contentId)
                    {
                        _provider.GetService<IGameLaunchActions>()?.PlayAsync(contentId, notification.ContentTitle ?? string.Empty);
                    }

                    break;

                case NotificationAction.RetryOperation:
                    // A retry needs ActionArg to parse as a Guid. A successful retry also moves to
                    // the Downloads tab.
                    if (Guid.TryParse(notification.ActionArg, out Guid operationId))
                    {
                        _provider.GetService<IGameLifecycleService>()?.RetryAsync(operationId);
                        _provider.GetService<INavigationService>()?.NavigateToDownloads();
                    }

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

            // The panel only opens over a visible launcher window.
            if (_provider.GetService<MainWindow>() is not { IsVisible: true } main)
            {
                return;
            }

            _scrim = ScrimWindow.Cover(main, ClosePanel);
            _panel = new NotificationPanelWindow(new ViewModels.NotificationPanelViewModel(_center, this))
            {
                Owner = (Window?)_scrim ?? main
            };
            // Clearing both fields here, rather than in ClosePanel, lets the next toggle open a
            // fresh panel after any kind of close, and gives focus back to the launcher.
            _panel.Closed += (_, _) =>
            {
                _scrim?.Close();
                _scrim = null;
                _panel = null;
                main.Activate();
            };
            _panel.OpenFrom(main);
        }

        public void ClosePanel()
        {
            // Starts an animated close and does nothing when no panel is open. The fields are
            // cleared later, by the Closed handler.
            _panel?.CloseAnimated();
        }

        private void Deliver(AppNotification notification)
        {
            MainWindow? main = _provider.GetService<MainWindow>();
            // A minimized window counts as not visible. The app counts as active only if it is
            // visible and one of its windows has focus.
            bool windowVisible = main is { IsVisible: true } && main.WindowState != WindowState.Minimized;
            bool appActive = windowVisible && Application.Current.Windows.OfType<Window>().Any(w => w.IsActive);
            // A missing play-session service gives null, and null > 0 is false, so no game is
            // treated as running.
            bool ingame = _provider.GetService<IPlaySessionService>()?.GetRunningContentIds().Count > 0;

            NotificationDelivery delivery = NotificationDeliveryRules.Decide(
                notification.Category, notification.Severity, windowVisible, appActive, ingame, _preferences.Current);

            // Toasts need a resolved MainWindow to attach to. Without one, the launcher part of
            // the decision is skipped.
            if (delivery.InLauncher && main is not null)
            {
                _toasts ??= new ToastHostWindow(this, _preferences);
                _toasts.Show(main, notification);
            }

            if (delivery.Windows)
            {
                // Warning and Error keep their own tray icons, and every other severity uses Info.
                // Clicking the popup opens the detail dialog.
                main?.ShowTrayNotification(
                    notification.Title,
                    notification.Message,
                    notification.Severity switch
                    {
                        NotificationSeverity.Warning => System.Windows.Forms.ToolTipIcon.Warning,
                        NotificationSeverity.Error => System.Windows.Forms.ToolTipIcon.Error,
                        _ => System.Windows.Forms.ToolTipIcon.Info
                    },
                    () => OpenDetail(notification));
            }
        }

        /// <summary>
        /// Announces a lost connection while downloads are active or queued, and its
        /// restore once the loss has been announced.
        /// </summary>
        private void WatchConnection()
        {
            // Without a connectivity service, no connection notices are ever published.
            IConnectivityService? connectivity = _provider.GetService<IConnectivityService>();
            if (connectivity is null)
            {
                return;
            }

            // The handler is async, so its exceptions are caught inside it, because the event
            // raiser never sees them. Cancellation is left uncaught.
            connectivity.StateChanged += async (_, state) =>
            {
                try
                {
                    if (state == ConnectivityState.Lost)
                    {
                        IDownloadManagerService? downloads = _provider.GetService<IDownloadManagerService>();
                        // Only downloads whose Status is "Active" or "Queued" count. Without a
                        // download service, no loss notice is published.
                        bool hasActiveWork = downloads is not null
                            && (await downloads.GetAllAsync()).Any(t => t.Status is "Active" or "Queued");

                        if (hasActiveWork && !_connectionLostSaid)
                        {
                            _connectionLostSaid = true;
                            _center.Publish(new NotificationDraft(
                                NotificationCategory.Download, NotificationSeverity.Warning,
                                "اتصال اینترنت قطع شد",
                                "دانلودها منتظر برقراری اتصال می‌مانند و خودشان ادامه پیدا می‌کنند.",
                                Target: NotificationTarget.DownloadsTab));
                        }
                    }
                    else if (state == ConnectivityState.Connected && _connectionLostSaid)
                    {
                        _connectionLostSaid = false;
                        _center.Publish(new NotificationDraft(
                            NotificationCategory.Download, NotificationSeverity.Success,
                            "اتصال اینترنت برقرار شد", "دانلودها ادامه پیدا می‌کنند.",
                            Target: NotificationTarget.DownloadsTab));
                    }
                }
                catch (Exception exception) when (exception is not OperationCanceledException)
                {
                    // Logs only the exception type name.
                    Trace.TraceWarning($"Connection notice failed: {exception.GetType().Name}");
                }
            };
        }

        /// <summary>
        /// Turns a notification target into a navigation. A GameDetails target without a ContentId,
        /// an unlisted target, or a missing navigation service does nothing. The Profile and
        /// SupportTicket paths go through the gated account navigation.
        /// </summary>
        private void GoTo(AppNotification notification)
        {
            INavigationService? navigation = _provider.GetService<INavigationService>();
            switch (notification.Target)
            {
                case NotificationTarget.DownloadsTab:
                    navigation?.NavigateToDownloads();
                    break;
                case NotificationTarget.LibraryTab:
                    navigation?.NavigateToInstalledGames();
                    break;
                case NotificationTarget.GameDetails when notification.ContentId is { } contentId:
                    navigation?.NavigateToGameDetails(contentId);
                    break;
                case NotificationTarget.Settings:
                    navigation?.NavigateToSettings();
                    break;
                case NotificationTarget.Profile:
                    navigation?.NavigateToAccountPath("/dashboard/notifications");
                    break;
                case NotificationTarget.SupportTicket:
                    navigation?.NavigateToAccountPath("/dashboard/tickets");
                    break;
            }
        }

        /// <summary>
        /// Runs the action inline when there is no Application (or dispatcher) or the caller is
        /// already on the UI thread. Otherwise it queues the action and returns without waiting for
        /// it.
        /// </summary>
        private static void OnUi(Action action)
        {
            Dispatcher? dispatcher = Application.Current?.Dispatcher;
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
}
