/*
 * Keeps the shell's content area and a Back/Forward history in step with each other. Each public
 * Navigate method may first pass the sign-in gate, then calls a Show helper that swaps the shell's
 * view model, section and title, then records a NavLocation. GoBack and GoForward take an entry
 * from the history and replay it through the same Show helpers, while the _replaying flag stops
 * those steps from being recorded again. Web pages report their own in-page moves through
 * NotifyWebPage. A page report that arrives soon after the service opened the web view replaces
 * the current entry instead of adding one.
 */
using System.Windows;
using GalteNo.AppServices;
using GalteNo.Domain.Account;
using GalteNo.Infrastructure;
using GalteNo.UI.ViewModels;
using GalteNo.UI.Views;
using GalteNo.UI.Views.Modal;
using Microsoft.Extensions.DependencyInjection;
using System;
using System.Linq;

namespace GalteNo.UI.Services;

/// <summary>
/// Switches the content area. Top-level areas put their own view in the shell and
/// record a new position; detail pages record too, so Back retraces every step.
/// </summary>
internal sealed class NavigationService(IServiceProvider serviceProvider) : INavigationService
{
    private readonly IServiceProvider _serviceProvider = serviceProvider;
    /// <summary>
    /// Holds every recorded place as a NavLocation. Back and Forward read from it, and the service
    /// adds entries only through Record and NotifyWebPage.
    /// </summary>
    private readonly NavigationHistory<NavLocation> _history = new(60);
    /// <summary>
    /// True only while Replay runs, so that Record ignores the places the Show helpers would
    /// otherwise add.
    /// </summary>
    private bool _replaying;

    private const string GateReason = "برای استفاده از این بخش وارد شوید یا ثبت‌نام کنید. بدون ورود فقط صفحه‌ی «خانه» باز است.";

    public event EventHandler? HistoryChanged;

    public bool CanGoBack => _history.CanGoBack;

    public bool CanGoForward => _history.CanGoForward;

    public void GoBack()
    {
        // When there is no earlier place, nothing is shown and HistoryChanged is not raised.
        if (_history.TryGoBack(out var place))
        {
            Replay(place);
        }
    }

    public void GoForward()
    {
        if (_history.TryGoForward(out var place))
        {
            Replay(place);
        }
    }

    /// <summary>
    /// A page report that arrives less than this long after ShowWeb is treated as the landing page
    /// of that same navigation, not as a new step.
    /// </summary>
    private static readonly TimeSpan RedirectWindow = TimeSpan.FromSeconds(10);
    /// <summary>
    /// ShowWeb sets this stamp and NotifyWebPage clears it, so only the first report after each
    /// ShowWeb can count as a redirect. MinValue keeps the difference far above the window.
    /// </summary>
    private DateTime _webOpenedAtUtc = DateTime.MinValue;

    public void NotifyWebPage(string url, string? title)
    {
        var shell = _serviceProvider.GetRequiredService<MainViewModel>();
        // Reports from the web view are ignored while a native view is in front.
        if (!shell.IsWebShellActive)
        {
            return;
        }
        if (!string.IsNullOrWhiteSpace(title))
        {
            // The title is applied even when the URL can't be parsed below and nothing is
            // recorded.
            shell.PageTitle = title;
        }
        var path = PathOf(url);
        if (path is null)
        {
            return;
        }
        // The entry keeps the shell's current section, so replaying it restores the same section
        // highlight.
        var place = new NavLocation(NavKind.Web, shell.CurrentSection, path, 0);
        // Example: ShowWeb at 12:00:00 and a report at 12:00:03 gives 3 s, which is under 10 s.
        // The report replaces the entry that Record just pushed, and Back does not stop on the
        // pre-redirect path. A report at 12:00:15, or any later report, is pushed.
        var isRedirect = DateTime.UtcNow - _webOpenedAtUtc < RedirectWindow;
        _webOpenedAtUtc = DateTime.MinValue;
        if (isRedirect)
        {
            _history.ReplaceCurrent(place);
        }
        else
        {
            _history.Push(place);
        }
        HistoryChanged?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// Runs <paramref name="open"/> only when there is an account to show; a guest is
    /// offered sign-in instead, and stays where they are if they decline.
    /// </summary>
    private void Gated(string reason, Action open)
    {
        // Signed-in users go straight through. Everyone else gets the sign-in dialog, and the code
        // waits synchronously for its result before deciding.
        if (_serviceProvider.GetRequiredService<IAccountSessionService>().State == AccountState.SignedIn)
        {
            open();
            return;
        }
        if (_serviceProvider.GetRequiredService<IAccountDialogService>()
                .ShowSignInAsync(reason).GetAwaiter().GetResult())
        {
            open();
        }
    }

    public void NavigateToGameDetails(int contentId)
    {
        Gated(GateReason, () =>
        {
            ShowGameDetails(contentId);
            // The place is recorded only after the view is shown, inside the gated action, so a
            // declined sign-in leaves the history untouched.
            Record(new NavLocation(NavKind.GameDetails, string.Empty, string.Empty, contentId));
        });
    }

    private bool InBigPicture => _serviceProvider.GetRequiredService<IBigPictureMode>().IsActive;

    public void NavigateToWebPath(string path)
    {
        // Big Picture has no web area, so it shows an unavailable page for the path and records
        // nothing.
        if (InBigPicture)
        {
            _serviceProvider.GetRequiredService<BigPictureViewModel>().ShowUnavailable(path);
            return;
        }

        // This path is not gated, and it always records under the "Home" section.
        ShowWeb("Home", path);
        Record(new NavLocation(NavKind.Web, "Home", path, 0));
    }

    public void NavigateToAccountPath(string path)
    {
        Gated(GateReason, () =>
        {
            // The account is web, so the mode decides which one to show; Big
            // Picture has no account home and lands on its dashboard.
            if (InBigPicture)
            {
                // The dashboard is itself gated, but this code already runs inside the gate, so
                // there is no second prompt here.
                ShowNative(NavKind.Dashboard);
                Record(new NavLocation(NavKind.Dashboard, string.Empty, string.Empty, 0));
                return;
            }
            ShowWeb("Profile", path);
            Record(new NavLocation(NavKind.Web, "Profile", path, 0));
        });
    }

    public void NavigateToDashboard()
    {
        Gated(GateReason, () =>
        {
            ShowNative(NavKind.Dashboard);
            Record(new NavLocation(NavKind.Dashboard, string.Empty, string.Empty, 0));
        });
    }

    public void NavigateToDashboardList(string key)
    {
        Gated(GateReason, () =>
        {
            ShowDashboardList(key);
            Record(new NavLocation(NavKind.DashboardList, string.Empty, key, 0));
        });
    }

    /// <summary>
    /// Home and Store are not gated, unlike the other areas.
    /// </summary>
    public void NavigateToHome() => OpenWebSection("Home", "/");

    public void NavigateToStore() => OpenWebSection("Store", "/store");

    public void NavigateToLibrary() => NavigateToInstalledGames();

    public void NavigateToPurchases()
    {
        // The gate comes first and OpenWebSection runs inside it. In Big Picture, OpenWebSection
        // turns this into NavigateToDashboard.
        Gated(GateReason, () => OpenWebSection("Purchases", "/purchases"));
    }

    public void NavigateToDownloads()
    {
        Gated(GateReason, () =>
        {
            ShowNative(NavKind.Downloads);
            Record(new NavLocation(NavKind.Downloads, string.Empty, string.Empty, 0));
        });
    }

    public void NavigateToInstalledGames()
    {
        Gated(GateReason, () =>
        {
            ShowNative(NavKind.InstalledGames);
            Record(new NavLocation(NavKind.InstalledGames, string.Empty, string.Empty, 0));
        });
    }

    public void NavigateToCollections()
    {
        Gated(GateReason, () =>
        {
            ShowNative(NavKind.Collections);
            Record(new NavLocation(NavKind.Collections, string.Empty, string.Empty, 0));
        });
    }

    public void NavigateToSettings()
    {
        Gated(GateReason, () =>
        {
            ShowNative(NavKind.Settings);
            Record(new NavLocation(NavKind.Settings, string.Empty, string.Empty, 0));
        });
    }

    // The updates space lives inside Settings: the header opens it.
    public void NavigateToUpdates()
    {
        Gated(GateReason, () =>
        {
            ShowNative(NavKind.Settings);
            // The updates space is opened after the view switches, but the entry records only
            // Settings. Replaying it calls ShowNative, which shows Settings without calling
            // ShowUpdates.
            _serviceProvider.GetRequiredService<SettingsViewModel>().ShowUpdates();
            Record(new NavLocation(NavKind.Settings, string.Empty, string.Empty, 0));
        });
    }

    private void OpenWebSection(string section, string path)
    {
        // Big Picture's own top-level areas are native; with no web side to
        // restore it would otherwise show nothing.
        if (InBigPicture)
        {
            // This goes through the gated dashboard path, so in Big Picture even Home and Store
            // ask a guest to sign in.
            NavigateToDashboard();
            return;
        }

        ShowWeb(section, path);
        Record(new NavLocation(NavKind.Web, section, path, 0));
    }

    private void ShowWeb(string section, string path, string? title = null)
    {
        var shell = _serviceProvider.GetRequiredService<MainViewModel>();
        var web = _serviceProvider.GetRequiredService<WebShellViewModel>();
        // The stamp is set before the web view navigates, so a page report raised during the
        // navigation already falls inside RedirectWindow.
        _webOpenedAtUtc = DateTime.UtcNow;
        web.NavigateToPath(path);
        shell.CurrentViewModel = web;
        shell.CurrentSection = section;
        // Callers in this class never pass a title, so the title always comes from SectionTitle
        // until NotifyWebPage supplies the page's own.
        shell.PageTitle = title ?? SectionTitle(section);
    }

    private void ShowDashboardList(string key)
    {
        var shell = _serviceProvider.GetRequiredService<MainViewModel>();
        var list = _serviceProvider.GetRequiredService<DashboardListViewModel>();
        shell.CurrentViewModel = list;
        shell.CurrentSection = "Dashboard";
        shell.PageTitle = DashboardViewModel.ListTitle(key);
        // The load task is discarded, so the view switches at once and fills in when the load
        // completes.
        _ = list.OpenAsync(key);
    }

    private void ShowGameDetails(int contentId)
    {
        var shell = _serviceProvider.GetRequiredService<MainViewModel>();
        var detail = _serviceProvider.GetRequiredService<MyGameDetailViewModel>();
        shell.CurrentViewModel = detail;
        shell.CurrentSection = "Library";
        // The title is a fixed literal here, not a SectionTitle lookup.
        shell.PageTitle = "جزئیات بازی";
        _ = detail.LoadAsync(contentId);
    }
    private void ShowNative(NavKind kind)
    {
        var shell = _serviceProvider.GetRequiredService<MainViewModel>();
        // Kinds with no case here, such as Web or GameDetails, leave the current view in place and
        // only refresh the title from the current section.
        switch (kind)
        {
            case NavKind.Dashboard:
                shell.CurrentViewModel = _serviceProvider.GetRequiredService<DashboardViewModel>();
                shell.CurrentSection = "Dashboard";
                break;
            case NavKind.Downloads:
                // Downloads, Collections and installed games all share one MyGamesViewModel and
                // differ only in the tab it shows.
                var games = _serviceProvider.GetRequiredService<MyGamesViewModel>();
                games.ShowTab(LibraryTab.Downloads);
                shell.CurrentViewModel = games;
                shell.CurrentSection = "Library";
                break;
            case NavKind.Collections:
                {
                    var lib = _serviceProvider.GetRequiredService<MyGamesViewModel>();
                    lib.ShowTab(LibraryTab.Collections);
                    shell.CurrentViewModel = lib;
                    shell.CurrentSection = "Library";
                    break;
                }
            case NavKind.InstalledGames:
                {
                    var lib = _serviceProvider.GetRequiredService<MyGamesViewModel>();
                    lib.ShowTab(LibraryTab.Games);
                    shell.CurrentViewModel = lib;
                    shell.CurrentSection = "Library";
                    break;
                }
            case NavKind.Settings:
                shell.CurrentViewModel = _serviceProvider.GetRequiredService<SettingsViewModel>();
                shell.CurrentSection = "Settings";
                break;
        }
        // The title comes from the section, not the kind. Downloads sets "Library", so it shows
        // the library title.
        shell.PageTitle = SectionTitle(shell.CurrentSection);
    }

    private void Replay(NavLocation place)
    {
        // The flag is reset in finally, so a throwing Show helper can't leave recording switched
        // off.
        _replaying = true;
        try
        {
            switch (place.Kind)
            {
                case NavKind.GameDetails:
                    ShowGameDetails(place.ContentId);
                    break;
                case NavKind.DashboardList:
                    ShowDashboardList(place.Path);
                    break;
                case NavKind.Web:
                    // A web place retraced in Big Picture has no web area to show;
                    // the mode's own area does instead.
                    if (InBigPicture)
                    {
                        ShowNative(NavKind.Dashboard);
                        break;
                    }
                    ShowWeb(place.Section, place.Path);
                    break;
                // Dashboard, Downloads, Collections, InstalledGames and Settings fall through to
                // ShowNative.
                default:
                    ShowNative(place.Kind);
                    break;
            }
        }
        finally
        {
            _replaying = false;
        }
        // This is raised outside the try, so listeners see the new CanGoBack and CanGoForward only
        // after a replay that did not throw.
        HistoryChanged?.Invoke(this, EventArgs.Empty);
    }

    private void Record(NavLocation place)
    {
        if (_replaying)
        {
            return;
        }
        // Every recorded step is pushed, so navigating to the same area twice gives two Back
        // steps.
        _history.Push(place);
        HistoryChanged?.Invoke(this, EventArgs.Empty);
    }

    private static string SectionTitle(string section) => section switch
    {
        "Dashboard" => "پیشخوان",
        "Home" => "خانه",
        "Store" => "فروشگاه",
        "Library" => "کتابخانه",
        "Purchases" => "خریدهای من",
        "Downloads" => "کتابخانه",
        "Settings" => "تنظیمات",
        "Profile" => "حساب من",
        _ => "سکانس"
    };

    /// <summary>
    /// The path of a URL with its <c>launcher=1</c> marker removed, so that
    /// in-page navigation does not accumulate it onto site links.
    /// </summary>
    private static string? PathOf(string url)
    {
        // Relative or malformed URLs give null, and NotifyWebPage then records nothing.
        if (!Uri.TryCreate(url, UriKind.Absolute, out var uri))
        {
            return null;
        }
        var kept = uri.Query.TrimStart('?').Split('&', StringSplitOptions.RemoveEmptyEntries)
            .Where(part => !part.StartsWith("launcher=", StringComparison.OrdinalIgnoreCase));
        var rest = string.Join('&', kept);
        return uri.AbsolutePath + (rest.Length > 0 ? "?" + rest : string.Empty);
    }
}
