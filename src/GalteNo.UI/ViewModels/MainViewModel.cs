/*
 * Drives the main launcher window. It tracks the current section and library tab, forwards the
 * navigation commands to the navigation service, and exposes sidebar, badge, update, connectivity
 * and Big Picture state for binding. Service events are mostly re-posted onto the WPF dispatcher
 * and turned into property-change notifications. A 1.5-second timer polls download tasks and
 * installation operations to fill the download bar and the activity count, and a 60-second timer
 * refreshes badges. Shortly after startup, if the connection is offline and a signed-in user is
 * still on Home, it sends them to the dashboard once.
 */
using System;
using System.Windows.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Wpf.Ui.Appearance;
using GalteNo.AppServices;
using GalteNo.AppServices.Messages;
using GalteNo.Common.Formatting;
using GalteNo.Domain.Account;
using GalteNo.UI.Utilities;
using System.Collections.Generic;
using System.Linq;
using GalteNo.UI.Services;
using System.Threading.Tasks;
using GalteNo.Storage;
using GalteNo.Domain.Installation;

namespace GalteNo.UI.ViewModels;

public sealed partial class MainViewModel : ObservableObject
{
    private readonly INavigationService _navigationService;
    /// <summary>
    /// Starts as the web shell. Changing it also refreshes IsWebShellActive and ContentViewModel,
    /// so the view can choose between the shell and a native page.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsWebShellActive), nameof(ContentViewModel))]
    private ObservableObject _currentViewModel;

    private readonly IAccountSessionService _session;
    private readonly IConnectivityService _connectivity;
    /// <summary>
    /// Set once the startup offline check has navigated or its two-minute window has passed. After
    /// that, OpenDashboardWhenStartedOffline does nothing.
    /// </summary>
    private bool _startupOfflineHandled;
    private readonly IDownloadManagerService _downloads;
    private readonly IInstallationOperationRepository _installations;
    private readonly IAccountBadgesService _badges;
    private readonly ILauncherPreferencesService _preferences;
    private readonly ILauncherUpdateService _updates;
    /// <summary>
    /// Both timers are created and started in the constructor and tick on the dispatcher of the
    /// thread that builds this view model, so their handlers set bound properties directly.
    /// </summary>
    private readonly DispatcherTimer _downloadTimer;
    private readonly DispatcherTimer _badgeTimer;

    /// <summary>
    /// The command only raises this event and changes no sidebar state itself. Whoever subscribes
    /// decides what toggling means.
    /// </summary>
    public event EventHandler? ToggleSidebarRequested;
    /// <summary>
    /// Seeded from preferences in the constructor through the backing field, so there is no initial
    /// notification. Later values come from the preferences Changed handler.
    /// </summary>
    [ObservableProperty]
    private bool _isSidebarPinned;

    [ObservableProperty]
    private bool _isSidebarCollapsed;

    /// <summary>
    /// Counts distinct content ids that have download or install activity. Setting it also
    /// refreshes HasActiveDownloads and ActiveDownloadsText.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasActiveDownloads), nameof(ActiveDownloadsText))]
    private int _activeDownloadsCount;

    [ObservableProperty]
    private bool _hasDownloadBar;
    public bool HasActiveDownloads => ActiveDownloadsCount > 0;

    [RelayCommand]
    private void OpenDownloadsFromBar() => _navigationService.NavigateToDownloads();

    [RelayCommand]
    private void OpenLauncherUpdate() => _navigationService.NavigateToUpdates();

    [ObservableProperty]
    private double _downloadBarPercent;

    /// <summary>
    /// The title names only active tasks when any exist, otherwise queued ones, but the percentage
    /// sums both. For example, an active task at 50/100 bytes and a queued one at 0/300 gives
    /// 50/400 = 12.5, shown as 12. Completed bytes are capped at each task's total, except when the
    /// total is 0.
    /// </summary>
    private void UpdateDownloadBar(IReadOnlyList<DownloadTaskView> tasks)
    {
        var active = tasks.Where(t => t.Status == "Active").ToList();
        var queued = tasks.Where(t => t.Status == "Queued").ToList();
        var list = active.Count > 0 ? active : queued;
        // With no active or queued tasks the bar is hidden, and its text fields keep their last
        // values.
        if (list.Count == 0) { HasDownloadBar = false; return; }
        var summary = active.Concat(queued).ToList();
        var total = summary.Sum(t => t.TotalBytes);
        var done = summary.Sum(t => Math.Min(t.CompletedBytes, t.TotalBytes > 0 ? t.TotalBytes : t.CompletedBytes));
        var percent = total > 0 ? Math.Clamp(done * 100.0 / total, 0, 100) : 0;
        var names = list.Select(t => t.ContentTitle).Where(n => !string.IsNullOrWhiteSpace(n)).Distinct().ToList();
        // Blank titles are dropped and duplicates merged. With three distinct names the title is
        // the first name plus the count 2 in Persian digits.
        var title = names.Count switch { 0 => "در حال دانلود", 1 => names[0], _ => names[0] + " و " + PersianFormat.Digits((names.Count - 1).ToString()) + " بازی دیگر" };
        // Speed sums only active tasks.
        var speed = active.Sum(t => t.SpeedBytesPerSecond);
        DownloadBarTitle = title;
        DownloadBarPercent = percent;
        // The percentage is truncated to an int before digit conversion, so 99.9 shows as 99.
        DownloadBarPercentText = PersianFormat.Digits($"{(int)percent}٪");
        // Shows the queued label when nothing is active, a per-second rate when the summed speed
        // is positive, and the preparing label otherwise.
        DownloadBarDetail = active.Count == 0 ? "در صف دانلود" : speed > 0 ? PersianFormat.Bytes(speed) + "/ثانیه" : "در حال آماده‌سازی…";
        HasDownloadBar = true;
    }

    public string ActiveDownloadsText => PersianFormat.Digits(BadgeLogic.Text(ActiveDownloadsCount));

    /// <summary>
    /// Both properties read the badge service live. They update only when the badges Changed
    /// handler raises notifications for them.
    /// </summary>
    public bool HasUnreadNotifications => _badges.UnreadNotifications > 0;
    public string UnreadNotificationsText => PersianFormat.Digits(BadgeLogic.Text(_badges.UnreadNotifications));

    [RelayCommand]
    private void ToggleSidebar()
    {
        ToggleSidebarRequested?.Invoke(this, EventArgs.Empty);
    }

    private readonly IBigPictureMode _bigPicture;

    /// <summary>
    /// Both are derived from the mode service, and its Changed handler notifies both together.
    /// </summary>
    public bool IsBigPicture => _bigPicture.IsActive;
    public bool IsNotBigPicture => !_bigPicture.IsActive;

    /// <summary>The Big Picture shell the main window lays over its body while the mode is active.</summary>
    public BigPictureViewModel BigPicture { get; }

    [RelayCommand]
    private void EnterBigPicture()
    {
        // A user who is not signed in is first sent to the dashboard. The state is then checked
        // again, so Big Picture is entered only if the session is signed in after that navigation.
        if (_session.State != AccountState.SignedIn) _navigationService.NavigateToDashboard();
        if (_session.State != AccountState.SignedIn) return;
        _bigPicture.Enter();
    }

    /// <summary>
    /// Refreshed by the HistoryChanged handler, which raises notifications inline rather than
    /// through the dispatcher.
    /// </summary>
    public bool CanGoBack => _navigationService.CanGoBack;
    public bool CanGoForward => _navigationService.CanGoForward;

    [RelayCommand]
    private void GoBack() => _navigationService.GoBack();

    [RelayCommand]
    private void GoForward() => _navigationService.GoForward();

    [ObservableProperty]
    private string _windowTitle = "GalteNo";

    /// <summary>
    /// A plain string compared against fixed names by the Is*Active properties. Every dependent
    /// property is listed so that all highlights update together, including the library tab ones
    /// that depend on IsLibraryActive.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsDashboardActive), nameof(IsHomeActive), nameof(IsLibraryActive), nameof(IsLibraryGamesActive), nameof(IsLibraryCollectionsActive), nameof(IsLibraryDownloadsActive), nameof(IsPurchasesActive), nameof(IsStoreActive), nameof(IsDownloadsActive), nameof(IsSettingsActive), nameof(IsProfileActive))]
    private string _currentSection = "Home";

    /// <summary>
    /// Captured at construction. The offline redirect applies only within two minutes of this
    /// moment.
    /// </summary>
    private readonly DateTime _startedAtUtc = DateTime.UtcNow;

    [ObservableProperty]
    private string _downloadBarTitle = string.Empty;

    [ObservableProperty]
    private string _downloadBarDetail = string.Empty;

    [ObservableProperty]
    private string _downloadBarPercentText = string.Empty;

    [ObservableProperty]
    private string _pageTitle = "سکانس";

    /// <summary>
    /// Exceptions other than cancellation are swallowed, so a failed poll leaves the previous bar
    /// and count in place until the next tick. A game that is both queued for download and in an
    /// unfinished install operation counts once because of the Distinct over content ids.
    /// </summary>
    private async Task RefreshDownloadCountAsync()
    {
        try
        {
            // Both reads finish before any property is touched, so a failure in either leaves
            // every value unchanged.
            var tasks = await _downloads.GetAllAsync();
            var operations = await _installations.GetAllAsync();
            UpdateDownloadBar(tasks);
            // The pill is the unified activity surface: a game counts once whether it
            // is downloading, queued, or being installed afterwards. Failed packages
            // are still displayed in the Downloads screen and retried there.
            ActiveDownloadsCount = tasks
                .Where(t => t.Status is "Active" or "Queued")
                .Select(t => t.ContentId)
                .Concat(operations
                    .Where(o => string.IsNullOrEmpty(o.ErrorMessage)
                        && o.State is not ("Installed" or "ManualInstallationPending" or "ExecutableNotFound"
                            or "WaitingForInstall" or "ReadyForManualInstall"))
                    .Select(o => o.ContentId))
                .Distinct()
                .Count();
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            // ignore
        }
    }

    /// <summary>
    /// Most service events are re-posted with Dispatcher.InvokeAsync so notifications are raised on
    /// the UI thread. When Application.Current is null, the ?. skips them without error.
    /// _installations, _downloads and _badges are assigned before the first
    /// RefreshDownloadCountAsync call, which needs them.
    /// </summary>
    public MainViewModel(
        WebShellViewModel webShellViewModel,
        INavigationService navigationService,
        IConnectivityService connectivity,
        SidebarProfileViewModel profile,
        IDownloadManagerService downloads,
        IAccountBadgesService badges,
        ILauncherPreferencesService preferences,
        ILauncherUpdateService updates,
        IAccountSessionService session,
        IAppMessenger messenger, IInstallationOperationRepository installations,
        IBigPictureMode bigPicture,
        BigPictureViewModel bigPictureShell
    )
    {
        _bigPicture = bigPicture;
        BigPicture = bigPictureShell;
        _bigPicture.Changed += (_, _) => System.Windows.Application.Current?.Dispatcher.InvokeAsync(() => { OnPropertyChanged(nameof(IsBigPicture)); OnPropertyChanged(nameof(IsNotBigPicture)); });
        _installations = installations;
        
        // Listen for library tab changes
        messenger.Subscribe<LibraryTabChangedMessage>(this, message =>
        {
            // The tab arrives by message rather than navigation, so library tab highlights follow
            // whatever the library page reports.
            System.Windows.Application.Current?.Dispatcher.InvokeAsync(() => CurrentLibraryTab = message.Tab);
        });
        _session = session;
        session.Changed += (_, _) => System.Windows.Application.Current?.Dispatcher.InvokeAsync(() =>
        {
            // Account state changed: locks appear/disappear with it.
            OnPropertyChanged(nameof(ShowLocks));

            // Signed-out users cannot stay on account-only sections; send them
            // back to the home screen immediately.
            if (session.State != AccountState.SignedIn && CurrentSection is not ("Home" or "Store"))
            {
                navigationService.NavigateToHome();
            }

            // Re-runs the offline check because signing in can be the step that makes the
            // dashboard redirect possible.
            OpenDashboardWhenStartedOffline();
        });
        Profile = profile;
        _updates = updates;
        _updates.Changed += (_, _) => System.Windows.Application.Current?.Dispatcher.InvokeAsync(() => OnPropertyChanged(nameof(HasLauncherUpdate)));
        _downloads = downloads;
        _badges = badges;
        _preferences = preferences;
        // Backing fields are assigned directly, so no change notifications fire during
        // construction.
        _isSidebarPinned = preferences.Current.SidebarPinned;
        _isSidebarCollapsed = preferences.Current.SidebarCollapsed;
        _preferences.Changed += (_, _) => System.Windows.Application.Current?.Dispatcher.InvokeAsync(() =>
        {
            IsSidebarPinned = _preferences.Current.SidebarPinned;
            IsSidebarCollapsed = _preferences.Current.SidebarCollapsed;
        });
        _badges.Changed += (_, _) => System.Windows.Application.Current?.Dispatcher.InvokeAsync(() =>
        {
            OnPropertyChanged(nameof(UnreadNotificationsText));
            OnPropertyChanged(nameof(HasUnreadNotifications));
        });
        _downloadTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1.5) };
        // An exception that escapes would surface from this async handler.
        // RefreshDownloadCountAsync catches everything except cancellation.
        _downloadTimer.Tick += async (_, _) => await RefreshDownloadCountAsync();
        _downloadTimer.Start();
        _badgeTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(60) };
        _badgeTimer.Tick += async (_, _) => await _badges.RefreshAsync();
        _badgeTimer.Start();
        // Fills the bar immediately instead of waiting for the first tick. The returned task is
        // discarded.
        _ = RefreshDownloadCountAsync();

        // Assigns the backing field, so no notification fires. WebShell keeps this same instance
        // for the lifetime of the view model.
        _currentViewModel = webShellViewModel;
        WebShell = webShellViewModel;

        _navigationService = navigationService;
        _navigationService.HistoryChanged += (_, _) =>
        {
            OnPropertyChanged(nameof(CanGoBack));
            OnPropertyChanged(nameof(CanGoForward));
        };

        _connectivity = connectivity;
        _connectivity.StateChanged += (_, _) => System.Windows.Application.Current?.Dispatcher.InvokeAsync(() =>
        {
            OnPropertyChanged(nameof(ConnectivityState));
            OnPropertyChanged(nameof(ConnectivityText));
            OpenDashboardWhenStartedOffline();
        });

        // If startup determines that the store is unreachable immediately after the
        // shell is created, move the user to their dashboard automatically.
        System.Windows.Application.Current?.Dispatcher.InvokeAsync(OpenDashboardWhenStartedOffline);
    }

    public bool ShowLocks => _session.State != AccountState.SignedIn;
    private void OpenDashboardWhenStartedOffline()
    {
        // Any state other than Offline returns without setting the flag, so a later change to
        // Offline inside the window still counts.
        if (_startupOfflineHandled || _connectivity.State != ConnectivityState.Offline) return;
        // Only offer startup recovery shortly after launch. A later offline state must
        // not override explicit navigation or restart a download/install flow.
        if (DateTime.UtcNow - _startedAtUtc > TimeSpan.FromMinutes(2)) { _startupOfflineHandled = true; return; }

        // When the user is off Home or not signed in, the flag stays unset. A session or
        // connectivity change within the two minutes can then still trigger the redirect.
        if (CurrentSection == "Home" && _session.State == AccountState.SignedIn)
        {
            _startupOfflineHandled = true;
            _navigationService.NavigateToDashboard();
        }
    }
    /// <summary>
    /// Notified by the launcher update service's Changed handler.
    /// </summary>
    public bool HasLauncherUpdate => _updates.Available is not null;


    public WebShellViewModel WebShell { get; }
    public bool IsWebShellActive => CurrentViewModel is WebShellViewModel;
    /// <summary>
    /// Null while the web shell is current, so only a native page is bound here.
    /// </summary>
    public ObservableObject? ContentViewModel => IsWebShellActive ? null : CurrentViewModel;

    public GalteNo.AppServices.ConnectivityState ConnectivityState => _connectivity.State;

    /// <summary>
    /// Any state other than Online or Offline gets the checking-connection text.
    /// </summary>
    public string ConnectivityText => _connectivity.State switch
    {
        GalteNo.AppServices.ConnectivityState.Online => "متصل به سکاآنس",
        GalteNo.AppServices.ConnectivityState.Offline => "اینترنت یا سایت در دسترس نیست",
        _ => "در حال بررسی اتصال…",
    };

    public SidebarProfileViewModel Profile { get; }
    public bool IsProfileActive => CurrentSection == "Profile";

    public string AppVersionText { get; } = "v" + UI.Utilities.AppVersion.Current;

    public string AppVersionShortText { get; } = ShortVersion(UI.Utilities.AppVersion.Current);

    private static string ShortVersion(string full) =>
        System.Version.TryParse(full, out var v) ? "v" + v.Major + "." + v.Minor : "v" + full;

    public bool IsDashboardActive => CurrentSection == "Dashboard";

    /// <summary>
    /// Tab highlights also require the Library section, so the remembered tab can stay set while
    /// another section is shown.
    /// </summary>
    public bool IsLibraryGamesActive => IsLibraryActive && CurrentLibraryTab == "Games";
    public bool IsLibraryCollectionsActive => IsLibraryActive && CurrentLibraryTab == "Collections";
    public bool IsLibraryDownloadsActive => IsLibraryActive && CurrentLibraryTab == "Downloads";

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsLibraryGamesActive), nameof(IsLibraryCollectionsActive), nameof(IsLibraryDownloadsActive))]
    private string _currentLibraryTab = "Games";

    [ObservableProperty] private bool _isLibraryMenuOpen;

    [RelayCommand]
    private void ToggleLibraryMenu() => IsLibraryMenuOpen = !IsLibraryMenuOpen;

    /// <summary>
    /// Goes through the navigation service. CurrentLibraryTab changes only when a
    /// LibraryTabChangedMessage arrives.
    /// </summary>
    [RelayCommand]
    private void NavigateToLibraryCollections()
    {
        _navigationService.NavigateToCollections();
    }
    public bool IsHomeActive => CurrentSection == "Home";
    public bool IsLibraryActive => CurrentSection == "Library";
    public bool IsPurchasesActive => CurrentSection == "Purchases";
    public bool IsStoreActive => CurrentSection == "Store";
    public bool IsDownloadsActive => CurrentSection == "Downloads";
    public bool IsSettingsActive => CurrentSection == "Settings";

    /// <summary>
    /// This and the following commands only forward to the navigation service. None of them sets
    /// CurrentSection itself.
    /// </summary>
    [RelayCommand]
    private void NavigateToDashboard()
    {
        _navigationService.NavigateToDashboard();
    }

    [RelayCommand]
    private void NavigateToHome()
    {
        _navigationService.NavigateToHome();
    }

    [RelayCommand]
    private void NavigateToDownloads()
    {
        _navigationService.NavigateToDownloads();
    }

    [RelayCommand]
    private void NavigateToSettings()
    {
        _navigationService.NavigateToSettings();
    }

    [RelayCommand]
    private void NavigateToLibrary()
    {
        _navigationService.NavigateToLibrary();
    }

    [RelayCommand]
    private void NavigateToPurchases()
    {
        _navigationService.NavigateToPurchases();
    }

    [RelayCommand]
    private void NavigateToStore()
    {
        _navigationService.NavigateToStore();
    }

    [RelayCommand]
    private void NavigateToInstalledGames()
    {
        _navigationService.NavigateToInstalledGames();
    }
}
