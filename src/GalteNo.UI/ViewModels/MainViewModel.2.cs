/*
 * Acts as the main window's shell state, holding the current page view model, the active sidebar
 * section and library tab, and the sidebar flags restored from preferences. Each of the session,
 * update, preference, badge, connectivity and messenger callbacks is pushed onto the WPF
 * dispatcher before any bound property changes. A 1.5-second timer rebuilds the download bar and
 * the active-download badge from the download and installation stores, and a 60-second timer
 * refreshes notification badges. In the first two minutes after startup, an authenticated user who
 * is offline on Home is moved to the dashboard once.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using GalteNo.AppServices;
using GalteNo.Common.Formatting;
using GalteNo.Domain.Account;
using GalteNo.Storage;
using GalteNo.UI.Services;
using GalteNo.UI.Utilities;
using System.Windows.Threading;

namespace GalteNo.UI.ViewModels;

public sealed partial class MainViewModel : ObservableObject
{
    private readonly INavigationService _navigationService;

    /// <summary>
    /// Starts as the web shell; ContentViewModel is null while the web shell is current, so the
    /// view shows either the shell or a native page, not both.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsWebShellActive))]
    [NotifyPropertyChangedFor(nameof(ContentViewModel))]
    private ObservableObject _currentViewModel;

    private readonly IAccountSessionService _session;
    private readonly IConnectivityService _connectivity;
    /// <summary>
    /// Latch for the startup offline redirect; once set, OpenDashboardWhenStartedOffline does
    /// nothing further.
    /// </summary>
    private bool _startupOfflineHandled;
    private readonly IDownloadManagerService _downloads;
    private readonly IInstallationOperationRepository _installations;
    private readonly IAccountBadgesService _badges;
    private readonly ILauncherPreferencesService _preferences;
    private readonly ILauncherUpdateService _updates;
    private readonly DispatcherTimer _downloadTimer;
    private readonly DispatcherTimer _badgeTimer;

    [ObservableProperty]
    private bool _isSidebarPinned;

    [ObservableProperty]
    private bool _isSidebarCollapsed;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasActiveDownloads))]
    [NotifyPropertyChangedFor(nameof(ActiveDownloadsText))]
    private int _activeDownloadsCount;

    [ObservableProperty]
    private bool _hasDownloadBar;

    [ObservableProperty]
    private double _downloadBarPercent;

    [ObservableProperty]
    private bool _isLibraryMenuOpen;

    [RelayCommand]
    private void OpenDownloadsFromBar() => _navigationService.NavigateToDownloads();

    /// <summary>
    /// The bar's title and speed come from active tasks, or from queued ones when nothing is
    /// active, but the percent always spans active plus queued. Each task's completed bytes are
    /// capped at its total when the total is known. Example: active 40 of 100 bytes plus queued 0
    /// of 200 gives done 40, total 300, percent 13.33, shown as 13 with Persian digits.
    /// </summary>
    private void UpdateDownloadBar(System.Collections.Generic.IReadOnlyList<DownloadTaskView> tasks)
    {
        var active = tasks.Where(t => t.Status == "Active").ToList();
        var queued = tasks.Where(t => t.Status == "Queued").ToList();
        var focus = active.Count > 0 ? active : queued;
        // No active or queued task hides the bar; the other bar properties keep their last values.
        if (focus.Count == 0)
        {
            HasDownloadBar = false;
            return;
        }

        var scope = active.Concat(queued).ToList();
        long total = scope.Sum(t => t.TotalBytes);
        long done = scope.Sum(t => Math.Min(t.CompletedBytes,
            t.TotalBytes > 0 ? t.TotalBytes : t.CompletedBytes));
        double percent = total > 0 ? Math.Clamp(done * 100d / total, 0d, 100d) : 0d;

        var names = focus.Select(t => t.ContentTitle).Where(n => !string.IsNullOrWhiteSpace(n)).Distinct().ToList();
        // Distinct non-blank titles choose the text: none gives a generic downloading label, one
        // gives that title, and three give the first title plus "2 other games" with the count in
        // Persian digits.
        DownloadBarTitle = names.Count switch
        {
            0 => "در حال دانلود",
            1 => names[0],
            _ => names[0] + " و " + PersianFormat.Digits((names.Count - 1).ToString()) + " بازی دیگر",
        };
        DownloadBarPercent = percent;
        DownloadBarPercentText = PersianFormat.Digits($"{(int)percent}٪");
        long speed = active.Sum(t => t.SpeedBytesPerSecond);
        // Queued-only shows a waiting-in-queue label; active with zero summed speed shows a
        // preparing label instead of a rate.
        DownloadBarDetail = active.Count == 0 ? "در صف دانلود"
            : speed > 0 ? PersianFormat.Bytes(speed) + "/ثانیه" : "در حال آماده‌سازی…";
        HasDownloadBar = true;
    }
    public bool HasActiveDownloads => ActiveDownloadsCount > 0;
    public string ActiveDownloadsText => PersianFormat.Digits(BadgeLogic.Text(ActiveDownloadsCount));

    public bool HasUnreadNotifications => _badges.UnreadNotifications > 0;
    public string UnreadNotificationsText => PersianFormat.Digits(BadgeLogic.Text(_badges.UnreadNotifications));

    public event EventHandler? ToggleSidebarRequested;

    [RelayCommand]
    private void ToggleSidebar() => ToggleSidebarRequested?.Invoke(this, EventArgs.Empty);

    public bool CanGoBack => _navigationService.CanGoBack;
    public bool CanGoForward => _navigationService.CanGoForward;

    [RelayCommand]
    private void GoBack() => _navigationService.GoBack();

    [RelayCommand]
    private void GoForward() => _navigationService.GoForward();

    /// <summary>
    /// Both stores are read before anything is updated, so if either read throws, the bar and badge
    /// keep their previous values. Cancellation is not swallowed.
    /// </summary>
    private async Task RefreshDownloadCountAsync()
    {
        try
        {
            var tasks = await _downloads.GetAllAsync();
            var operations = await _installations.GetAllAsync();
            UpdateDownloadBar(tasks);
            // The badge counts active or queued downloads plus installation operations with no
            // error message whose state is not one of the five listed finished or waiting states.
            ActiveDownloadsCount = tasks.Count(t => t.Status is "Active" or "Queued")
                + operations.Count(o => string.IsNullOrEmpty(o.ErrorMessage) && o.State is not ("Installed" or "ManualInstallationPending" or "ExecutableNotFound" or "WaitingForInstall" or "ReadyForManualInstall"));
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            // A transient repository failure should not disrupt the shell.
        }
    }

    public WebShellViewModel WebShell { get; }
    public bool IsWebShellActive => CurrentViewModel is WebShellViewModel;
    public ObservableObject? ContentViewModel => IsWebShellActive ? null : CurrentViewModel;

    public ConnectivityState ConnectivityState => _connectivity.State;
    public string ConnectivityText => _connectivity.State switch
    {
        ConnectivityState.Online => "متصل به آرتیکا",
        ConnectivityState.Offline => "اینترنت یا سایت در دسترس نیست",
        _ => "در حال بررسی اتصال…"
    };

    public SidebarProfileViewModel Profile { get; }
    public bool IsProfileActive => CurrentSection == "Profile";
    public bool ShowLocks => _session.State != AccountState.Authenticated;

    /// <summary>
    /// Example: "1.4.2" becomes "v1.4"; a string Version cannot parse is kept whole, as in "v" plus
    /// the raw text.
    /// </summary>
    private static string ShortVersion(string full) =>
        System.Version.TryParse(full, out var v) ? $"v{v.Major}.{v.Minor}" : $"v{full}";

    public bool HasLauncherUpdate => _updates.Available is not null;
    public string AppVersionText { get; } = "v" + AppVersion.Current;
    public string AppVersionShortText { get; } = ShortVersion(AppVersion.Current);

    [ObservableProperty]
    private string _windowTitle = "GalteNo";

    /// <summary>
    /// Each sidebar highlight property depends on this string, so every one of them is re-raised
    /// when it changes; section names are compared as plain strings.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsDashboardActive))]
    [NotifyPropertyChangedFor(nameof(IsHomeActive))]
    [NotifyPropertyChangedFor(nameof(IsLibraryActive))]
    [NotifyPropertyChangedFor(nameof(IsLibraryGamesActive))]
    [NotifyPropertyChangedFor(nameof(IsLibraryCollectionsActive))]
    [NotifyPropertyChangedFor(nameof(IsLibraryDownloadsActive))]
    [NotifyPropertyChangedFor(nameof(IsPurchasesActive))]
    [NotifyPropertyChangedFor(nameof(IsDownloadsActive))]
    [NotifyPropertyChangedFor(nameof(IsSettingsActive))]
    [NotifyPropertyChangedFor(nameof(IsProfileActive))]
    private string _currentSection = "Home";

    /// <summary>
    /// Start of the two-minute window in which the offline redirect may happen.
    /// </summary>
    private readonly System.DateTime _startedAtUtc = System.DateTime.UtcNow;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsLibraryGamesActive))]
    [NotifyPropertyChangedFor(nameof(IsLibraryCollectionsActive))]
    [NotifyPropertyChangedFor(nameof(IsLibraryDownloadsActive))]
    private string _currentLibraryTab = "Games";

    [ObservableProperty]private string _downloadBarTitle = string.Empty;
    [ObservableProperty]private string _downloadBarDetail = string.Empty;
    [ObservableProperty]private string _downloadBarPercentText = string.Empty;

    [ObservableProperty]
    private string _pageTitle = "آرتیکا";

    public MainViewModel(WebShellViewModel webShellViewModel, INavigationService navigationService, IConnectivityService connectivity, SidebarProfileViewModel profile, IDownloadManagerService downloads, IAccountBadgesService badges, ILauncherPreferencesService preferences, ILauncherUpdateService updates, IAccountSessionService session, IAppMessenger messenger, IInstallationOperationRepository installations)
    {
        _installations = installations;
        // The tab can change from outside the UI thread, so the assignment is queued on the
        // dispatcher; with no current Application the message is dropped.
        messenger.Subscribe<GalteNo.AppServices.Messages.LibraryTabChangedMessage>(this, message =>
            System.Windows.Application.Current?.Dispatcher.InvokeAsync(() => CurrentLibraryTab = message.Tab));
        _session = session;
        // After sign-out the user is sent Home unless already there; the offline redirect is then
        // re-checked, because it only fires for an authenticated user.
        _session.Changed += (_, _) => System.Windows.Application.Current?.Dispatcher.InvokeAsync(() =>
        {
            OnPropertyChanged(nameof(ShowLocks));
            // Never leave the user on a locked page after being signed out.
            if (_session.State != AccountState.Authenticated && CurrentSection != "Home")
                navigationService.NavigateToHome();
            OpenDashboardWhenStartedOffline();
        });
        Profile = profile;
        _updates = updates;
        _updates.Changed += (_, _) => System.Windows.Application.Current?.Dispatcher.InvokeAsync(() => OnPropertyChanged(nameof(HasLauncherUpdate)));
        _downloads = downloads;
        _badges = badges;
        _preferences = preferences;
        // Backing fields are set directly so construction raises no change notifications; later
        // preference changes go through the properties.
        _isSidebarPinned = preferences.Current.SidebarPinned;
        _isSidebarCollapsed = preferences.Current.SidebarCollapsed;
        _preferences.Changed += (_, _) =>
            System.Windows.Application.Current?.Dispatcher.InvokeAsync(() =>
            {
                IsSidebarPinned = _preferences.Current.SidebarPinned;
                IsSidebarCollapsed = _preferences.Current.SidebarCollapsed;
            });
        _badges.Changed += (_, _) =>
            System.Windows.Application.Current?.Dispatcher.InvokeAsync(() =>
            {
                OnPropertyChanged(nameof(UnreadNotificationsText));
                OnPropertyChanged(nameof(HasUnreadNotifications));
            });
        // Dispatcher timers tick on the UI thread, so the refresh can set bound properties
        // directly.
        _downloadTimer = new DispatcherTimer { Interval = System.TimeSpan.FromSeconds(1.5) };
        _downloadTimer.Tick += async (_, _) => await RefreshDownloadCountAsync();
        _downloadTimer.Start();

        _badgeTimer = new DispatcherTimer { Interval = System.TimeSpan.FromSeconds(60) };
        // Badge changes arrive through the Changed handler above, not through this call's result.
        _badgeTimer.Tick += async (_, _) => await _badges.RefreshAsync();
        _badgeTimer.Start();

        // Runs one refresh now so the bar and badge do not wait 1.5 seconds for the first tick.
        _ = RefreshDownloadCountAsync();

        _currentViewModel = webShellViewModel;
        WebShell = webShellViewModel;
        _navigationService = navigationService;
        // This handler is not marshalled through the dispatcher, unlike the others.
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
        // The first offline check is queued rather than run inline, so it happens after the
        // constructor has finished.
        System.Windows.Application.Current?.Dispatcher.InvokeAsync(OpenDashboardWhenStartedOffline);
    }

    [RelayCommand]
    private void NavigateToDashboard() => _navigationService.NavigateToDashboard();

    [RelayCommand]
    private void NavigateToHome() => _navigationService.NavigateToHome();

    [RelayCommand]
    private void NavigateToDownloads() => _navigationService.NavigateToDownloads();

    [RelayCommand]
    private void NavigateToSettings() => _navigationService.NavigateToSettings();

    [RelayCommand]
    private void NavigateToLibrary() => _navigationService.NavigateToLibrary();

    [RelayCommand]
    private void ToggleLibraryMenu() => IsLibraryMenuOpen = !IsLibraryMenuOpen;

    [RelayCommand]
    private void NavigateToLibraryCollections() => _navigationService.NavigateToCollections();

    [RelayCommand]
    private void NavigateToPurchases() => _navigationService.NavigateToPurchases();

    [RelayCommand]
    private void NavigateToInstalledGames() => _navigationService.NavigateToInstalledGames();

    public bool IsDashboardActive => CurrentSection == "Dashboard";
    public bool IsHomeActive => CurrentSection == "Home";
    public bool IsLibraryActive => CurrentSection == "Library";
    public bool IsLibraryGamesActive => IsLibraryActive && CurrentLibraryTab == "Games";
    public bool IsLibraryCollectionsActive => IsLibraryActive && CurrentLibraryTab == "Collections";
    public bool IsLibraryDownloadsActive => IsLibraryActive && CurrentLibraryTab == "Downloads";
    public bool IsPurchasesActive => CurrentSection == "Purchases";
    public bool IsDownloadsActive => CurrentSection == "Downloads";
    public bool IsSettingsActive => CurrentSection == "Settings";
    /// <summary>
    /// Returns without latching while online, so a later switch to offline can still redirect. Past
    /// two minutes it latches and gives up. While offline, not on Home or not signed in, it leaves
    /// the latch open so the session or connectivity handlers can try again. Example: offline at 30
    /// seconds, authenticated, on Home navigates to the dashboard and latches.
    /// </summary>
    private void OpenDashboardWhenStartedOffline()
    {
        if (_startupOfflineHandled || _connectivity.State != ConnectivityState.Offline) return;
        if (System.DateTime.UtcNow - _startedAtUtc > System.TimeSpan.FromMinutes(2))
        {
            _startupOfflineHandled = true;
            return;
        }
        if (CurrentSection == "Home" && _session.State == AccountState.Authenticated)
        {
            _startupOfflineHandled = true;
            _navigationService.NavigateToDashboard();
        }
    }
}
