/*
 * Hosts a WebView2 browser inside a WPF control and connects it to the WebShellViewModel taken
 * from the DataContext. The view model drives the browser through events (navigate, reload, post a
 * message, set or clear the session cookie, theme change), and each is marshalled onto the UI
 * dispatcher. Browser events (navigation start and completion, source and title changes,
 * responses, process failure, page messages) flow back into the view model and the navigation
 * service. The browser is created on Loaded, after which handlers are attached and the view
 * model's current address is loaded; any request that finds no CoreWebView2 is dropped. A cover
 * held by the view model is lifted once the navigation it was raised for completes and its page
 * has painted, with a timer as a fallback.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using Microsoft.Web.WebView2.Core;
using Microsoft.Win32;
using GalteNo.AppServices;
using GalteNo.UI.Services;
using GalteNo.UI.ViewModels;
using Systems = System;

namespace GalteNo.UI.Views;

public partial class WebShellView : UserControl
{
    /// <summary>
    /// OS preference tracking is active only while the control is in the tree. SystemEvents is
    /// static, so a handler left attached after Unloaded would keep this view reachable. Loaded can
    /// fire again when the control is re-added, and it subscribes again after each Unloaded.
    /// </summary>
    public WebShellView()
    {
        InitializeComponent();
        Loaded += OnLoadedAsync;
        Loaded += (_, _) => SystemEvents.UserPreferenceChanged += OnSystemPreferenceChanged;
        Unloaded += (_, _) => SystemEvents.UserPreferenceChanged -= OnSystemPreferenceChanged;
        DataContextChanged += OnDataContextChanged;
    }

    /// <summary>
    /// The view model whose events are hooked right now, kept so the handlers can be detached from
    /// exactly that instance when DataContext changes.
    /// </summary>
    private WebShellViewModel? _subscribed;

    /// <summary>
    /// Moves all six subscriptions from the old view model to the new one, so a replaced view model
    /// no longer drives this browser. A DataContext that is not a WebShellViewModel leaves
    /// _subscribed null and nothing hooked.
    /// </summary>
    private void OnDataContextChanged(
        object sender,
        DependencyPropertyChangedEventArgs e
    )
    {
        if (_subscribed != null)
        {
            _subscribed.ReloadRequested -= OnReloadRequested;
            _subscribed.NavigateRequested -= OnNavigateRequested;
            _subscribed.SessionCookieRequested -= OnSessionCookieRequested;
            _subscribed.ThemeModeChanged -= OnThemeModeChanged;
            _subscribed.WebMessageRequested -= OnWebMessageRequested;
            _subscribed.PropertyChanged -= OnViewModelPropertyChanged;
        }
        _subscribed = e.NewValue as WebShellViewModel;
        if (_subscribed != null)
        {
            _subscribed.ReloadRequested += OnReloadRequested;
            _subscribed.NavigateRequested += OnNavigateRequested;
            _subscribed.SessionCookieRequested += OnSessionCookieRequested;
            _subscribed.ThemeModeChanged += OnThemeModeChanged;
            _subscribed.WebMessageRequested += OnWebMessageRequested;
            _subscribed.PropertyChanged += OnViewModelPropertyChanged;
        }
    }

    // Each new address the view model asks for is loaded; a repeat of the same one comes through NavigateRequested.
    private void OnViewModelPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName == nameof(WebShellViewModel.CurrentUrl) && sender is WebShellViewModel shell)
        {
            OnNavigateRequested(sender, shell.CurrentUrl);
        }
    }

    private void OnThemeModeChanged(object? sender, System.EventArgs e) =>
        // The web view follows the launcher's scheme, including while a page stays open.
        Dispatcher.InvokeAsync(ApplyColorScheme);

    private void OnSystemPreferenceChanged(object? sender, UserPreferenceChangedEventArgs e)
    {
        // Only general and visual-style changes can alter the OS scheme; other preference changes stay out of the theme.
        if (e.Category is UserPreferenceCategory.General or UserPreferenceCategory.VisualStyle)
        {
            Dispatcher.InvokeAsync(ApplyColorScheme);
        }
    }

    private void OnWebMessageRequested(object? sender, string json) =>
        // Requests may arrive on a background thread: marshal before touching the WebView.
        Dispatcher.InvokeAsync(() =>
        {
            var core = WebView.CoreWebView2;
            // A message is posted only while the current page's address passes the bridge-origin
            // check against the session cookie origin. Otherwise, or before the browser exists, it
            // is dropped with no trace.
            if (
                core == null
                || DataContext is not WebShellViewModel viewModel
                || !ShellStateLogic.IsTrustedBridgeOrigin(core.Source, viewModel.SessionCookieOrigin)
            )
            {
                return;
            }
            try
            {
                core.PostWebMessageAsJson(json);
            }
            catch (Exception ex) when (ex is Systems.Runtime.InteropServices.COMException
                or InvalidOperationException)
            {
                Trace.TraceWarning("Message could not be posted to the page: " + ex.GetType().Name);
            }
        });

    // Follows the launcher's theme mode: System tracks the OS scheme, Dark/Light are explicit.
    private void ApplyColorScheme()
    {
        // Before the browser exists this just returns. OnLoadedAsync applies the scheme once the
        // core is ready, and every completed navigation applies it again.
        var core = WebView.CoreWebView2;
        if (core == null || DataContext is not WebShellViewModel viewModel)
        {
            return;
        }
        try
        {
            var systemIsLight = Services.ThemePalettes.IsSystemLight();
            // Any resolved theme other than Light maps to Dark. For example, mode System on a
            // light OS resolves to Light and sets Light. The profile setting is what pages see
            // through prefers-color-scheme.
            var effective = ThemeLogic.Resolve(viewModel.ThemeMode, systemIsLight);
            core.Profile.PreferredColorScheme = effective == EffectiveTheme.Light
                ? CoreWebView2PreferredColorScheme.Light
                : CoreWebView2PreferredColorScheme.Dark;
        }
        catch (Exception ex) when (ex is Systems.Runtime.InteropServices.COMException
            or InvalidOperationException or NotSupportedException)
        {
            Trace.TraceWarning("Preferred colour scheme could not be set: " + ex.GetType().Name);
        }
    }

    /// <summary>
    /// The ?. drops a request made before the browser exists; OnLoadedAsync then loads CurrentUrl
    /// instead.
    /// </summary>
    private void OnNavigateRequested(object? sender, string url)
    {
        // Navigation requests may arrive on another thread: marshal before touching the WebView.
        Dispatcher.InvokeAsync(() => WebView.CoreWebView2?.Navigate(url));
    }

    private void OnReloadRequested(object? sender, System.EventArgs e)
    {
        // Refresh requests may arrive on another thread: marshal before touching the WebView.
        Dispatcher.InvokeAsync(() =>
            {
                if (WebView.CoreWebView2 != null)
                {
                    WebView.CoreWebView2.Reload();
                }
            }
        );
    }

    /// <summary>
    /// Creates the browser on first load and hooks it up. On a later Loaded the core already
    /// exists, so initialization completes without restarting it, and only the handlers and
    /// document scripts are set again.
    /// </summary>
    private async void OnLoadedAsync(object sender, RoutedEventArgs e)
    {
        var shell = DataContext as WebShellViewModel;
        // Captured before initialization, so only the call that actually creates the core does the
        // first navigation at the end.
        var starting = WebView.CoreWebView2 == null;
        try
        {
            // Creation properties only take effect before the core is created. The user data
            // folder is therefore set first, and properties already present are never replaced.
            WebView.CreationProperties ??= new Microsoft.Web.WebView2.Wpf.CoreWebView2CreationProperties { UserDataFolder = WebViewPaths.UserDataFolder };
            await WebView.EnsureCoreWebView2Async();
        }
        catch (Exception ex) when (ex is Microsoft.Web.WebView2.Core.WebView2RuntimeNotFoundException
            or InvalidOperationException or Systems.Runtime.InteropServices.COMException
            or ArgumentException)
        {
            // An absent or broken runtime is reported to the view model.
            Trace.TraceWarning("WebView2 could not start: " + ex.GetType().Name + ": " + ex.Message);
            // The view model is told and setup stops here: no handlers are attached and no page is
            // loaded.
            shell?.OnRuntimeMissing();
            return;
        }

        // Non-null here because EnsureCoreWebView2Async completed without throwing.
        var core = WebView.CoreWebView2!;
        // No browser status bar: the framework carries its own navigation.
        core.Settings.IsStatusBarEnabled = false;
        // Set before any page loads, so the first document already sees the resolved preference.
        ApplyColorScheme();
        // Both scripts share one try, so a failure adding the scrollbar script also skips the
        // theme script.
        try
        {
            // Runs on every new document: on the launcher's pages (its context cookie or ?launcher=1) the native scrollbar
            // is hidden, and a slim bar is drawn instead once the cookie is there; other pages keep the native bar.
            await core.AddScriptToExecuteOnDocumentCreatedAsync(WebScrollbarScript.Source);
            // On the launcher's pages (those carrying its context cookie) the site's theme attribute follows the web
            // view's scheme, which follows the launcher.
            await core.AddScriptToExecuteOnDocumentCreatedAsync(@"(function () {
  if (window.top !== window || window.__skThemeGuard) { return; }
  window.__skThemeGuard = true;
  var query = window.matchMedia('(prefers-color-scheme: light)');
  function launcherPage() { return document.cookie.indexOf('lorvedex_launcher_context=1') > -1; }
  function ensure() {
    var root = document.documentElement;
    if (!root || !launcherPage()) { return; }
    if (!root.hasAttribute('data-theme')) {
      root.setAttribute('data-theme', query.matches ? 'light' : 'dark');
      root.setAttribute('data-theme-mode', 'system');
    }
  }
  function watch() {
    ensure();
    new MutationObserver(ensure).observe(document.documentElement, { attributes: true, attributeFilter: ['data-theme'] });
  }
  // In the launcher the site always follows the web view's scheme, which follows the launcher: a change is applied at once.
  if (query.addEventListener) {
    query.addEventListener('change', function () {
      if (launcherPage() && document.documentElement) { document.documentElement.setAttribute('data-theme', query.matches ? 'light' : 'dark'); }
    });
  }
  if (document.readyState === 'loading') { document.addEventListener('DOMContentLoaded', watch); } else { watch(); }
  window.addEventListener('load', ensure);
  setInterval(ensure, 700);
})();");
        }
        catch (Exception ex) when (ex is Systems.Runtime.InteropServices.COMException
            or InvalidOperationException)
        {
            Trace.TraceWarning("Scrollbar script could not be added: " + ex.GetType().Name);
        }
        // Each handler is removed before being added, so repeated Loaded events leave exactly one
        // subscription per event.
        core.WebMessageReceived -= OnWebMessageReceived;
        core.WebMessageReceived += OnWebMessageReceived;
        core.NavigationStarting -= OnNavigationStarting;
        core.NavigationStarting += OnNavigationStarting;
        core.NavigationCompleted -= OnNavigationCompleted;
        core.NavigationCompleted += OnNavigationCompleted;
        core.SourceChanged -= OnSourceChanged;
        core.SourceChanged += OnSourceChanged;
        core.DocumentTitleChanged -= OnDocumentTitleChanged;
        core.DocumentTitleChanged += OnDocumentTitleChanged;
        core.ProcessFailed -= OnProcessFailed;
        core.ProcessFailed += OnProcessFailed;
        core.WebResourceResponseReceived -= OnWebResourceResponseReceived;
        core.WebResourceResponseReceived += OnWebResourceResponseReceived;
        if (starting && shell != null)
        {
            // The page the view model holds (the start page, or one asked for before the web view was ready) loads first.
            core.Navigate(shell.CurrentUrl);
        }
    }

    /// <summary>
    /// Address of the latest navigation let through, and the HTTP status of the response whose
    /// request URI equals it. The status is reset at each start and stays null if no response
    /// matches.
    /// </summary>
    private string? _lastNavigationUri;
    private int? _lastDocumentStatus;

    /// <summary>
    /// NavigationId of the navigation that started while the cover was up. 0 means none was
    /// recorded, and in that case any completed navigation may lift the cover.
    /// </summary>
    private ulong _coverNavigationId;

    private void OnNavigationStarting(object? sender, CoreWebView2NavigationStartingEventArgs e)
    {
        // The login route is checked before the library route. A cancelled navigation returns
        // before the fields below change, so they keep describing the last navigation allowed
        // through.
        if (
            DataContext is WebShellViewModel shell && shell.TryInterceptWebLogin(e.Uri)
        )
        {
            // The web login route belongs to the native window: hand off and never let it render in the web area.
            e.Cancel = true;
            shell.LiftCover();
            return;
        }
        if (
            DataContext is WebShellViewModel librarySource
            && librarySource.TryInterceptLibrary(e.Uri)
        )
        {
            e.Cancel = true;
            librarySource.LiftCover();
            return;
        }
        _lastNavigationUri = e.Uri;
        _lastDocumentStatus = null;
        // Each navigation starting under the cover overwrites the id, so the cover waits for the
        // most recent one. Example: navigation 7 starts while covered, then 8 starts. A successful
        // completion of 7 no longer matches, and only 8 (or a failure) lifts it.
        if (DataContext is WebShellViewModel { IsCovered: true })
        {
            _coverNavigationId = e.NavigationId;
        }
        (DataContext as WebShellViewModel)?.OnNavigationStarting();
    }

    private void OnWebResourceResponseReceived(
        object? sender,
        CoreWebView2WebResourceResponseReceivedEventArgs e
    )
    {
        // Matching is case-insensitive on the full URI, so responses for resources at other
        // addresses never set the status. When several responses match, the last one wins.
        if (
            _lastNavigationUri != null
            && string.Equals(e.Request.Uri, _lastNavigationUri, StringComparison.OrdinalIgnoreCase)
        )
        {
            _lastDocumentStatus = e.Response.StatusCode;
        }
    }

    /// <summary>
    /// Two nested animation frames: the inner callback runs only after the frame queued by the
    /// outer one has been painted. The message therefore signals that the new document is on
    /// screen, and OnWebMessageReceived matches it by its exact text.
    /// </summary>
    private const string PaintedScript =
        "requestAnimationFrame(() => requestAnimationFrame(() => window.chrome.webview.postMessage('lorvedex-painted')));";

    /// <summary>
    /// Runs the same two scripts used for document-created injection against the page that has just
    /// finished loading. The __skThemeGuard flag turns the second theme run into a no-op when the
    /// injected copy already installed itself. The caller does not await it, so failures are only
    /// traced.
    /// </summary>
    private static async System.Threading.Tasks.Task RunPageScriptsAsync(CoreWebView2 core)
    {
        try
        {
            await core.ExecuteScriptAsync(
                // The slim bar once the launcher's page is known from its cookie; a page that never carries the
                // cookie shows no slim bar, and keeps the native one unless its address has ?launcher=1.
                WebScrollbarScript.Source
            );
            // On the runtime's page, which carries the launcher's context cookie, the site's theme follows the
            // launcher's scheme.
            await core.ExecuteScriptAsync(
                """
                (function () {
                  if (window.top !== window || window.__skThemeGuard) { return; }
                  window.__skThemeGuard = true;
                  var query = window.matchMedia('(prefers-color-scheme: light)');
                  function launcherPage() { return document.cookie.indexOf('lorvedex_launcher_context=1') > -1; }
                  function ensure() {
                    var root = document.documentElement;
                    if (!root || !launcherPage()) { return; }
                    if (!root.hasAttribute('data-theme')) {
                      root.setAttribute('data-theme', query.matches ? 'light' : 'dark');
                      root.setAttribute('data-theme-mode', 'system');
                    }
                  }
                  function watch() {
                    ensure();
                    new MutationObserver(ensure).observe(document.documentElement, { attributes: true, attributeFilter: ['data-theme'] });
                  }
                  // In the launcher the site always follows the web view's scheme, which follows the launcher: a change is applied at once.
                  if (query.addEventListener) {
                    query.addEventListener('change', function () {
                      if (launcherPage() && document.documentElement) { document.documentElement.setAttribute('data-theme', query.matches ? 'light' : 'dark'); }
                    });
                  }
                  if (document.readyState === 'loading') { document.addEventListener('DOMContentLoaded', watch); } else { watch(); }
                  window.addEventListener('load', ensure);
                  setInterval(ensure, 700);
                })();
                """
            );
        }
        catch (Exception ex) when (ex is Systems.Runtime.InteropServices.COMException
            or InvalidOperationException)
        {
            Trace.TraceWarning("Page scripts could not run: " + ex.GetType().Name);
        }
    }

    private void OnSourceChanged(object? sender, CoreWebView2SourceChangedEventArgs e)
    {
        // SPA routes and hash points: the navigation UI must follow them too.
        if (!e.IsNewDocument)
        {
            // A new document is reported by OnNavigationCompleted once it succeeds, so only
            // same-document changes are reported here.
            ReportPage();
        }
    }

    private void OnDocumentTitleChanged(object? sender, object e) => ReportPage();

    private void OnNavigationCompleted(object? sender, CoreWebView2NavigationCompletedEventArgs e)
    {
        var shell = DataContext as WebShellViewModel;
        // The error status text is sent only on failure. The HTTP status is the one
        // OnWebResourceResponseReceived recorded, and it is null when no response matched.
        shell?.OnNavigationCompleted(
            e.IsSuccess,
            e.IsSuccess ? null : e.WebErrorStatus.ToString(),
            _lastDocumentStatus
        );
        if (shell is { IsCovered: true })
        {
            // The cover lifts once the destination has been painted, or at once on failure. A completed
            // navigation other than the one the cover was raised for never lifts it.
            if (!e.IsSuccess || _coverNavigationId == 0 || e.NavigationId == _coverNavigationId)
            {
                // Cleared before lifting, so later completions fall back to the rule for no
                // recorded id. A success waits for paint; a failure, or a core that is gone, lifts
                // the cover at once.
                _coverNavigationId = 0;
                if (e.IsSuccess && WebView.CoreWebView2 is { } painted)
                {
                    LiftCoverWhenPainted(shell, painted);
                }
                else
                {
                    shell.LiftCover();
                }
            }
        }
        // Reapplied after every completion, whether it succeeded or failed.
        ApplyColorScheme();
        if (e.IsSuccess && WebView.CoreWebView2 is { } core)
        {
            // Not awaited: completion handling goes on without waiting for the scripts.
            _ = RunPageScriptsAsync(core);
        }
        if (e.IsSuccess)
        {
            // The page may have signed in or out itself: adopt or send the shared session cookie.
            _ = ReconcileSessionCookieAsync();
            ReportPage();
        }
    }

    /// <summary>
    /// The cover is lifted by whichever comes first: the page's painted message reaching
    /// OnWebMessageReceived, or a one-shot 700 ms timer. The ticket is read now, before either
    /// fires, and handed to LiftCoverIf. The painted path calls LiftCover without a ticket.
    /// </summary>
    private static void LiftCoverWhenPainted(WebShellViewModel shell, CoreWebView2 core)
    {
        _ = core.ExecuteScriptAsync(PaintedScript);
        var ticket = shell.CoverTicket;
        var fallback = new System.Windows.Threading.DispatcherTimer
        {
            Interval = Systems.TimeSpan.FromMilliseconds(700)
        };
        fallback.Tick += (_, _) =>
        {
            // Stopped on the first tick, so the fallback fires only once.
            fallback.Stop();
            shell.LiftCoverIf(ticket);
        };
        fallback.Start();
    }

    /// <summary>
    /// Passes the page's address and title to the navigation service found in the application's
    /// service provider. With no browser, no App or no registered service it does nothing.
    /// </summary>
    private void ReportPage()
    {
        var core = WebView.CoreWebView2;
        if (core == null)
        {
            return;
        }
        if (Application.Current is App { Services: { } services }
            && services.GetService(typeof(INavigationService)) is INavigationService navigation)
        {
            navigation.NotifyWebPage(core.Source, core.DocumentTitle);
        }
    }

    /// <summary>
    /// Reads the session cookie the page may have set or cleared and hands its value to the view
    /// model. The value is null when the cookie is absent or blank.
    /// </summary>
    private async System.Threading.Tasks.Task ReconcileSessionCookieAsync()
    {
        if (
            DataContext is not WebShellViewModel viewModel
            || WebView.CoreWebView2 is not { } core
        )
        {
            return;
        }
        try
        {
            // A source that is not an absolute URI also stops here. Hosts are compared ignoring
            // case and port, so a different subdomain is enough to skip the read.
            if (
                !Systems.Uri.TryCreate(core.Source, Systems.UriKind.Absolute, out var pageUri)
                || !string.Equals(
                    pageUri.Host,
                    viewModel.SessionCookieHost,
                    Systems.StringComparison.OrdinalIgnoreCase
                )
            )
            {
                return; // only react to pages of the active instance's backend
            }
            var cookies = await core.CookieManager.GetCookiesAsync(
                viewModel.SessionCookieOrigin
            );
            // The first cookie with the session name wins, and a whitespace-only value counts as
            // signed out.
            var token = System.Linq.Enumerable
                .FirstOrDefault(cookies,
                    c => c.Name == WebShellViewModel.SessionCookieName)
                ?.Value;
            await viewModel.ReconcileSessionCookieAsync(
                string.IsNullOrWhiteSpace(token) ? null : token
            );
        }
        catch (Exception ex) when (ex is Systems.Runtime.InteropServices.COMException
            or InvalidOperationException)
        {
            Trace.TraceWarning("Session cookie could not be read: " + ex.GetType().Name);
        }
    }

    /// <summary>
    /// The task returned by ApplySessionCookieAsync is not awaited; the method catches its own
    /// expected failures.
    /// </summary>
    private void OnSessionCookieRequested(
        object? sender,
        SessionCookieRequest request
    ) =>
        // Requests may arrive on another thread: marshal before touching the CookieManager.
        Dispatcher.InvokeAsync(() => ApplySessionCookieAsync(request));

    private async System.Threading.Tasks.Task ApplySessionCookieAsync(
        SessionCookieRequest request
    )
    {
        if (
            DataContext is not WebShellViewModel viewModel
            || WebView.CoreWebView2 is not { } core
        )
        {
            return;
        }
        try
        {
            var manager = core.CookieManager;
            // Setting the cookie needs both a token and an expiry; if either is missing, the
            // session is treated as signed out.
            if (request.Token == null || request.ExpiresAtUtc == null)
            {
                // No valid session: any existing session cookie is removed.
                foreach (var existing in System.Linq.Enumerable
                    .Where(
                        await manager.GetCookiesAsync(viewModel.SessionCookieOrigin),
                        c => c.Name == WebShellViewModel.SessionCookieName)
                )
                {
                    manager.DeleteCookie(existing);
                }
            }
            else
            {
                // Scoped to the session host and path "/", so every path on that host receives it.
                var cookie = manager.CreateCookie(
                    WebShellViewModel.SessionCookieName,
                    request.Token,
                    viewModel.SessionCookieHost,
                    "/"
                );
                // HttpOnly hides the cookie from page scripts. Secure comes from the view model;
                // when it is false, the cookie is also sent over plain http. Lax sends it on
                // top-level navigations from other sites but not on their subresource requests.
                cookie.IsHttpOnly = true;
                cookie.IsSecure = viewModel.SessionCookieSecure;
                cookie.SameSite = CoreWebView2CookieSameSiteKind.Lax;
                // CoreWebView2Cookie.Expires is written in local time: UTC converted first.
                cookie.Expires = request.ExpiresAtUtc.Value.ToLocalTime();
                manager.AddOrUpdateCookie(cookie);
            }

            // This runs only after the cookie change. A path to open takes precedence over a
            // reload, and with neither the current page is left as it is.
            if (request.NavigateToPath is { } path)
            {
                viewModel.NavigateToPath(path);
            }
            else if (request.Reload)
            {
                core.Reload();
            }
        }
        catch (Exception ex) when (ex is Systems.Runtime.InteropServices.COMException
            or InvalidOperationException or ArgumentException)
        {
            Trace.TraceWarning("Session cookie could not be updated: " + ex.GetType().Name);
        }
    }

    /// <summary>
    /// Every kind of process failure is forwarded the same way; the event args are not inspected.
    /// </summary>
    private void OnProcessFailed(object? sender, CoreWebView2ProcessFailedEventArgs e) =>
        (DataContext as WebShellViewModel)?.OnProcessFailed();

    private async void OnWebMessageReceived(
        object? sender,
        CoreWebView2WebMessageReceivedEventArgs e
    )
    {
        if (DataContext is not WebShellViewModel viewModel)
        {
            return;
        }
        // The painted signal is compared in its JSON-encoded form, quotes included, and never
        // reaches the bridge handler. Every other message goes to the view model together with the
        // sender's address.
        if (e.WebMessageAsJson == "\"lorvedex-painted\"")
        {
            viewModel.LiftCover();
            return;
        }
        await viewModel.HandleBridgeMessageAsync(e.WebMessageAsJson, e.Source);
    }

    /// <summary>
    /// Opens the runtime download page in the default browser through the shell; a failure to start
    /// it is only traced.
    /// </summary>
    private void OnInstallRuntimeClick(object sender, RoutedEventArgs e)
    {
        try
        {
            _ = Process.Start(
                new ProcessStartInfo("https://developer.microsoft.com/microsoft-edge/webview2/") { UseShellExecute = true }
            );
        }
        catch (Exception ex) when (ex is System.ComponentModel.Win32Exception
            or InvalidOperationException)
        {
            Trace.TraceWarning("Could not open the runtime page: " + ex.Message);
        }
    }
}
