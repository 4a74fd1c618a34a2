/*
 * Switches the main window between the web shell and native page view models, and keeps a
 * back/forward history of the places visited. Each public navigate method may first pass a sign-in
 * gate. It then calls a Show* method, which sets MainViewModel's CurrentViewModel, CurrentSection
 * and PageTitle, and Records the location. GoBack and GoForward move the history cursor and Replay
 * the stored location through the same Show* methods, with the _replaying flag keeping Record from
 * adding it again. Web pages report their own URLs through NotifyWebPage, and HistoryChanged fires
 * after each history change so back/forward controls can refresh.
 */
using Microsoft.Extensions.DependencyInjection;
using GalteNo.AppServices;
using GalteNo.Domain.Account;
using GalteNo.UI.ViewModels;
using Wpf.Ui.Abstractions.Controls;

namespace GalteNo.UI.Services
{
    /// <summary>
    ///     Implements in-app page switching and browser-style history.
    ///     Web (site) pages are backed by <see cref="WebShellViewModel" />;
    ///     native pages (Dashboard / Library / Settings / Game details)
    ///     swap the main view model's CurrentViewModel to their page ViewModel.
    /// </summary>
    internal sealed class NavigationService : INavigationService
    {
        private readonly IServiceProvider _serviceProvider;
        /// <summary>
        /// Visited locations, built with 60 as its argument. Push, ReplaceCurrent, TryGoBack and
        /// TryGoForward are the only operations this class uses on it.
        /// </summary>
        private readonly NavigationHistory<NavLocation> _history = new(60);
        /// <summary>
        /// True only while Replay re-shows a stored location, so that Record does not push the
        /// location it is returning to as a new entry.
        /// </summary>
        private bool _replaying;
        /// <summary>
        /// Time the web shell was last opened by ShowWeb. MinValue means no open is waiting for a
        /// page report. NotifyWebPage resets it after every report, so only the first report after
        /// an open can count as a redirect.
        /// </summary>
        private DateTime _webOpenedAtUtc = DateTime.MinValue;
        private static readonly TimeSpan RedirectWindow = TimeSpan.FromSeconds(10);

        public NavigationService(IServiceProvider serviceProvider)
        {
            _serviceProvider = serviceProvider;
        }

        public bool CanGoBack => _history.CanGoBack;
        public bool CanGoForward => _history.CanGoForward;
        public event EventHandler? HistoryChanged;

        /// <summary>
        /// Does nothing when there is no earlier entry. Otherwise it re-shows the entry through
        /// Replay.
        /// </summary>
        public void GoBack()
        {
            if (_history.TryGoBack(out NavLocation? place))
            {
                Replay(place);
            }
        }

        public void GoForward()
        {
            if (_history.TryGoForward(out NavLocation? place))
            {
                Replay(place);
            }
        }

        /// <summary>
        /// Called with the URL and title the web page actually reached. Reports are ignored while a
        /// native page is showing, and a blank title leaves the current PageTitle unchanged.
        /// </summary>
        public void NotifyWebPage(string url, string title)
        {
            MainViewModel main = _serviceProvider.GetRequiredService<MainViewModel>();
            if (!main.IsWebShellActive)
            {
                return;
            }

            if (!string.IsNullOrWhiteSpace(title))
            {
                main.PageTitle = title;
            }

            // A URL that is not absolute gives a null path, so it sets the title at most and
            // leaves history untouched.
            string? path = PathOf(url);
            if (path is null)
            {
                return;
            }

            // The section comes from the main view model, so links followed inside a Profile page
            // are recorded under Profile.
            NavLocation place = new NavLocation(NavKind.Web, main.CurrentSection, path, 0);
            // ShowWeb has already recorded the requested path. A report at T+3s after an open at T
            // is within the 10s window and replaces that entry with the real path, instead of
            // adding a second entry. A later report, such as a link click inside the page, pushes
            // a new entry.
            bool redirect = DateTime.UtcNow - _webOpenedAtUtc < RedirectWindow;
            _webOpenedAtUtc = DateTime.MinValue;

            if (redirect)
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
        /// When the user is signed in, open runs at once. Otherwise the sign-in dialog is shown and
        /// waited on synchronously, and open runs only if the dialog returns true. A declined
        /// sign-in neither navigates nor records anything.
        /// </summary>
        private void Gated(string reason, Action open)
        {
            if (_serviceProvider.GetRequiredService<IAccountSessionService>().State == AccountState.SignedIn)
            {
                open();
            }
            else if (_serviceProvider.GetRequiredService<IAccountDialogService>().ShowSignInAsync(reason).GetAwaiter().GetResult())
            {
                open();
            }
        }

        /// <summary>
        /// Message shown in the sign-in dialog by every gated navigation in this class.
        /// </summary>
        private const string GateReason = "برای استفاده از این بخش وارد شوید یا ثبت‌نام کنید. بدون ورود فقط صفحه‌ی «خانه» باز است.";

        /// <summary>
        /// Game details are recorded with empty section and path, because Replay needs only the
        /// ContentId to re-show them.
        /// </summary>
        public void NavigateToGameDetails(int contentId)
        {
            Gated(GateReason, () =>
            {
                ShowGameDetails(contentId);
                Record(new NavLocation(NavKind.GameDetails, "", "", contentId));
            });
        }

        /// <summary>
        /// Not gated, and recorded under the Home section whatever the path is.
        /// </summary>
        public void NavigateToWebPath(string path)
        {
            ShowWeb("Home", path);
            Record(new NavLocation(NavKind.Web, "Home", path, 0));
        }

        /// <summary>
        /// Gated. It opens the path under the Profile section, so the page title and the recorded
        /// section both follow Profile.
        /// </summary>
        public void NavigateToAccountPath(string path)
        {
            Gated(GateReason, () =>
            {
                ShowWeb("Profile", path);
                Record(new NavLocation(NavKind.Web, "Profile", path, 0));
            });
        }

        public void NavigateToDashboard()
        {
            Gated(GateReason, () =>
            {
                ShowNative(NavKind.Dashboard);
                Record(new NavLocation(NavKind.Dashboard, "", "", 0));
            });
        }

        /// <summary>
        /// Home is the only web section opened here without the sign-in gate.
        /// </summary>
        public void NavigateToHome()
        {
            OpenWebSection("Home", "/");
        }

        public void NavigateToLibrary()
        {
            // "Library" navigation lands on the Games tab of the native library page.
            NavigateToInstalledGames();
        }

        public void NavigateToPurchases()
        {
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

        /// <summary>
        /// Shows the web path and records it with the same section and path. Web navigations that
        /// do not go through this helper show and record the pair inline.
        /// </summary>
        private void OpenWebSection(string section, string path)
        {
            ShowWeb(section, path);
            Record(new NavLocation(NavKind.Web, section, path, 0));
        }

        private void ShowWeb(string section, string path, string? title = null)
        {
            MainViewModel main = _serviceProvider.GetRequiredService<MainViewModel>();
            WebShellViewModel shell = _serviceProvider.GetRequiredService<WebShellViewModel>();
            // Stamped before the shell navigates, so the report of the page this open produces
            // falls inside the redirect window.
            _webOpenedAtUtc = DateTime.UtcNow;
            shell.NavigateToPath(path);
            main.CurrentViewModel = shell;
            main.CurrentSection = section;
            // Replay and the OpenWebSection helper pass no title, so the page title comes from
            // SectionTitle.
            main.PageTitle = title ?? SectionTitle(section);
        }

        private void ShowGameDetails(int contentId)
        {
            MainViewModel main = _serviceProvider.GetRequiredService<MainViewModel>();
            MyGameDetailViewModel details = _serviceProvider.GetRequiredService<MyGameDetailViewModel>();
            main.CurrentViewModel = details;
            main.CurrentSection = "Library";
            main.PageTitle = "جزئیات بازی";
            // The details page is made current first, and its load is started without being
            // awaited.
            details.LoadAsync(contentId);
        }

        /// <summary>
        /// Downloads, Collections and InstalledGames all resolve the same MyGamesViewModel and
        /// differ only in the tab they select. A kind with no case leaves the current view model as
        /// it is and only refreshes the title.
        /// </summary>
        private void ShowNative(NavKind kind)
        {
            MainViewModel main = _serviceProvider.GetRequiredService<MainViewModel>();
            switch (kind)
            {
                case NavKind.Dashboard:
                    main.CurrentViewModel = _serviceProvider.GetRequiredService<DashboardViewModel>();
                    main.CurrentSection = "Dashboard";
                    break;
                case NavKind.Downloads:
                {
                    MyGamesViewModel downloads = _serviceProvider.GetRequiredService<MyGamesViewModel>();
                    downloads.ShowTab(LibraryTab.Downloads);
                    main.CurrentViewModel = downloads;
                    main.CurrentSection = "Library";
                    break;
                }
                case NavKind.Collections:
                {
                    MyGamesViewModel collections = _serviceProvider.GetRequiredService<MyGamesViewModel>();
                    collections.ShowTab(LibraryTab.Collections);
                    main.CurrentViewModel = collections;
                    main.CurrentSection = "Library";
                    break;
                }
                case NavKind.InstalledGames:
                {
                    MyGamesViewModel games = _serviceProvider.GetRequiredService<MyGamesViewModel>();
                    games.ShowTab(LibraryTab.Games);
                    main.CurrentViewModel = games;
                    main.CurrentSection = "Library";
                    break;
                }
                case NavKind.Settings:
                    main.CurrentViewModel = _serviceProvider.GetRequiredService<SettingsViewModel>();
                    main.CurrentSection = "Settings";
                    break;
            }

            // The title is taken from the section, so all three library tabs share the Library
            // title.
            main.PageTitle = SectionTitle(main.CurrentSection);
        }

        private void Replay(NavLocation place)
        {
            // Reset in finally, so an exception while showing a page cannot leave recording
            // switched off for every later navigation.
            _replaying = true;
            try
            {
                switch (place.Kind)
                {
                    case NavKind.GameDetails:
                        ShowGameDetails(place.ContentId);
                        break;
                    case NavKind.Web:
                        ShowWeb(place.Section, place.Path);
                        break;
                    default:
                        ShowNative(place.Kind);
                        break;
                }
            }
            finally
            {
                _replaying = false;
            }

            // Raised once after the move, because Record is skipped during a replay.
            HistoryChanged?.Invoke(this, EventArgs.Empty);
        }

        private void Record(NavLocation place)
        {
            if (_replaying)
            {
                return;
            }

            _history.Push(place);
            HistoryChanged?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>
        /// Maps a section name to its page title. Any name that is not listed gets the fallback
        /// title.
        /// </summary>
        private static string SectionTitle(string section) => section switch
        {
            "Dashboard" => "پیشخوان",
            "Home" => "خانه",
            "Library" => "کتابخانه",
            "Purchases" => "خریدهای من",
            "Downloads" => "کتابخانه",
            "Settings" => "تنظیمات",
            "Profile" => "حساب من",
            _ => "سکانس"
        };

        /// <summary>
        ///     The path (plus query, launcher flag removed) of an absolute URL,
        ///     or null when the URL is not absolute.
        /// </summary>
        private static string? PathOf(string url)
        {
            // A relative or malformed URL returns null.
            if (!Uri.TryCreate(url, UriKind.Absolute, out Uri? uri))
            {
                return null;
            }

            string query = string.Join('&', uri.Query.TrimStart('?').Split('&', StringSplitOptions.RemoveEmptyEntries)
                .Where(part => !part.StartsWith("launcher=", StringComparison.OrdinalIgnoreCase)));
            return uri.AbsolutePath + (query.Length > 0 ? "?" + query : string.Empty);
        }
    }
}
