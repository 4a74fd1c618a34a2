using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Configuration;
using GalteNo.AppServices;
using GalteNo.Domain.Appearance;
using GalteNo.Domain.Content;
using GalteNo.Installation;
using GalteNo.UI.Services;
using Wpf.Ui.Controls;

namespace GalteNo.UI.ViewModels;

/// <summary>
/// View model for the embedded shell. It tracks the content area's state
/// (loading / live site / offline / site unavailable / web runtime missing /
/// renderer stopped), handles the bridge messages sent by the page, and keeps
/// the site's session cookie in step with the desktop account.
///
/// The website's address comes from configuration. Connectivity awareness
/// comes from the connectivity service: when the connection is restored
/// after an outage, the page is reloaded once.
/// </summary>
public sealed partial class WebShellViewModel : ObservableObject
{
    public const string RuntimeInstallUrl = "https://developer.microsoft.com/microsoft-edge/webview2/";

    private static readonly JsonSerializerOptions BridgeJson = new(JsonSerializerDefaults.Web);

    private readonly string _baseUrl;
    private readonly IContentDetailService _detailService;
    private readonly IDownloadOrchestrator _downloadOrchestrator;
    private readonly INotificationService _notificationService;
    private readonly IHardwareDetectionService _hardwareDetectionService;
    private readonly IHardwareBenchmarkMatcher _hardwareBenchmarkMatcher;
    private readonly IHardwareComparisonDialogService _hardwareComparisonDialogService;
    private readonly ISettingsService _settingsService;
    private readonly IDiskSpaceService _diskSpaceService;
    private readonly IShortcutPreferenceService _shortcutPreferences;
    private readonly IDownloadFoldersService _downloadFolders;
    private readonly HardwareComparisonFactory _comparisonFactory;
    private readonly IConnectivityService _connectivity;
    private readonly INavigationService _navigation;
    private readonly IAccountSessionService _account;
    private readonly IEntitledDownloadService _entitled;
    private readonly IAccountDialogService _accountDialogs;
    private readonly IAppearanceService _appearance;
    private readonly IGameWebStateService _gameState;
    private readonly IGameLaunchActions _launch;

    private int? _watchedGameId;
    private bool _reloadedForThisOutage;
    private bool _hasLoadedPage;
    private int _coverTicket;

    [ObservableProperty]
    private string _currentUrl;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsFallbackVisible))]
    [NotifyPropertyChangedFor(nameof(IsWebVisible))]
    [NotifyPropertyChangedFor(nameof(IsLoadingCoverVisible))]
    [NotifyPropertyChangedFor(nameof(FallbackTitle))]
    [NotifyPropertyChangedFor(nameof(FallbackMessage))]
    [NotifyPropertyChangedFor(nameof(FallbackIcon))]
    [NotifyPropertyChangedFor(nameof(CanRetry))]
    [NotifyPropertyChangedFor(nameof(RuntimeInstallHint))]
    private ShellState _state;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsLoadingCoverVisible))]
    private bool _isCovered = true;

    // Account session bridge: the site's session cookie is kept in step with the desktop account.
    public static string SessionCookieName => "lorvedex_user_token";
    public string SessionCookieHost => new Uri(_baseUrl).Host;
    public bool SessionCookieSecure => _baseUrl.StartsWith("https://", StringComparison.OrdinalIgnoreCase);
    public string SessionCookieOrigin => _baseUrl;

    // Cookie sync state: the last cookie value known to the desktop, whether a cookie has been
    // observed during this run, the last token written to the page (so each distinct token is
    // written only once), and the page to open after a pending sign-in.
    private string? _cookieToken;
    private bool _cookieSeenThisRun;
    private string? _lastWrittenToken;
    private string? _pendingLoginTarget;
    public event EventHandler? ReloadRequested;
    public event EventHandler<SessionCookieRequest>? SessionCookieRequested;

    public event EventHandler? ThemeModeChanged;

    public AppThemeMode ThemeMode => _appearance.Mode;
    public event EventHandler<string>? WebMessageRequested;

    public event EventHandler<string>? NavigateRequested;

    public WebShellViewModel(
        IConfiguration configuration,
        IContentDetailService detailService,
        IDownloadOrchestrator downloadOrchestrator,
        INotificationService notificationService,
        IHardwareDetectionService hardwareDetectionService,
        IHardwareBenchmarkMatcher hardwareBenchmarkMatcher,
        IHardwareComparisonDialogService hardwareComparisonDialogService,
        ISettingsService settingsService,
        IDiskSpaceService diskSpaceService,
        IConnectivityService connectivity,
        INavigationService navigation,
        IAccountSessionService account,
        IEntitledDownloadService entitled,
        IAccountDialogService accountDialogs,
        IAppearanceService appearance,
        IGameWebStateService gameState,
        IGameLaunchActions launch,
        IAppMessenger messenger,
        IShortcutPreferenceService shortcutPreferences,
        IDownloadFoldersService downloadFolders,
        HardwareComparisonFactory comparisonFactory)
    {
        _comparisonFactory = comparisonFactory;
        _downloadFolders = downloadFolders;
        _shortcutPreferences = shortcutPreferences;
        _gameState = gameState;
        _launch = launch;
        // After a play session or a finished download, the current state is pushed to the
        // game page being watched, without reloading it.
        messenger.Subscribe<AppServices.Messages.PlaySessionChangedMessage>(this, message => _ = PushWatchedStateAsync(message.ContentId));
        messenger.Subscribe<AppServices.Messages.DownloadCompletedMessage>(this, message => _ = PushWatchedStateAsync(message.ContentId));
        _appearance = appearance;
        _appearance.Changed += (_, _) => ThemeModeChanged?.Invoke(this, EventArgs.Empty);
        _baseUrl = (configuration["Website:BaseUrl"] ?? "https://lorvedex.com").TrimEnd('/');
        _currentUrl = _baseUrl + "/?launcher=1";
        _detailService = detailService;
        _downloadOrchestrator = downloadOrchestrator;
        _notificationService = notificationService;
        _hardwareDetectionService = hardwareDetectionService;
        _hardwareBenchmarkMatcher = hardwareBenchmarkMatcher;
        _hardwareComparisonDialogService = hardwareComparisonDialogService;
        _settingsService = settingsService;
        _diskSpaceService = diskSpaceService;
        _connectivity = connectivity;
        _navigation = navigation;
        _account = account;
        _entitled = entitled;
        _accountDialogs = accountDialogs;
        _connectivity.StateChanged += OnConnectivityChanged;
        _account.Changed += OnAccountChanged;
        // At startup, the content area is covered until the first page is shown.
        RaiseCover();
    }

    public bool IsFallbackVisible => State is not (ShellState.Loading or ShellState.Online);

    public bool IsWebVisible => !IsFallbackVisible;

    public bool IsLoadingCoverVisible => IsCovered && !IsFallbackVisible;

    public int CoverTicket => _coverTicket;

    public string FallbackTitle => State switch
    {
        ShellState.Offline => "اتصال شما برقرار نیست",
        ShellState.ServerError => "سایت موقتاً در دسترس نیست",
        ShellState.RuntimeMissing => "مؤلفه\u200Cی نمایش وب نصب نیست",
        ShellState.Crashed => "نمایش صفحه متوقف شد",
        _ => "صفحه بارگذاری نشد",
    };

    public string FallbackMessage => State switch
    {
        ShellState.Offline => "برای دسترسی به این بخش نیاز به اینترنت دارید. پس از اتصال اینترنت، دوباره تلاش کنید. «کتابخانه» و دانلودها بدون اینترنت هم کار می\u200Cکنند.",
        ShellState.ServerError => "اینترنت شما وصل است ولی سرور سایت پاسخ درستی نداد. کمی بعد دوباره تلاش کنید.",
        ShellState.RuntimeMissing => "برای نمایش صفحات سایت داخل برنامه به «Microsoft Edge WebView2 Runtime» نیاز است. آن را نصب کنید و برنامه را دوباره باز کنید. بخش\u200Cهای دیگر برنامه کار می\u200Cکنند.",
        ShellState.Crashed => "بخش نمایش وب به\u200Cطور غیرمنتظره بسته شد. با «تلاش دوباره» می\u200Cتوانید آن را دوباره بارگذاری کنید.",
        _ => "بارگذاری این صفحه با خطا روبه\u200Cرو شد. دوباره تلاش کنید؛ اگر ادامه داشت، بعداً امتحان کنید.",
    };

    public SymbolRegular FallbackIcon => State switch
    {
        ShellState.Offline => SymbolRegular.WifiOff24,
        ShellState.RuntimeMissing => SymbolRegular.PuzzlePiece24,
        _ => SymbolRegular.ErrorCircle24,
    };

    public bool CanRetry => State != ShellState.RuntimeMissing;

    public bool RuntimeInstallHint => State == ShellState.RuntimeMissing;

    // Covers the content area; the cover lifts itself after a timeout unless a newer cover replaced it.
    private async void RaiseCover()
    {
        // Each call takes a new ticket; a pending 20-second timeout only lifts the cover if no
        // later RaiseCover, LiftCover or LiftCoverIf has bumped the counter since, so an older
        // timer never uncovers a newer load.
        var ticket = ++_coverTicket;
        IsCovered = true;
        // ConfigureAwait(true) resumes on the captured context, so IsCovered is set back on the
        // thread that raised the cover.
        await Task.Delay(TimeSpan.FromSeconds(20)).ConfigureAwait(true);
        if (ticket == _coverTicket)
        {
            IsCovered = false;
        }
    }

    public void LiftCoverIf(int ticket)
    {
        // A caller holding a ticket from an earlier cover is ignored once a newer cover has been
        // raised, so a late signal cannot lift the current cover early.
        if (ticket == _coverTicket)
        {
            LiftCover();
        }
    }

    public void LiftCover()
    {
        // Bumping the ticket here also voids any pending timeout from RaiseCover, so that timer
        // cannot act on a later cover.
        _coverTicket++;
        IsCovered = false;
    }

    public void RequestReload()
    {
        RaiseCover();
        ReloadRequested?.Invoke(this, EventArgs.Empty);
    }

    public void OnNavigationStarting()
    {
        State = ShellState.Loading;
    }

    public void OnNavigationCompleted(bool success, string? webErrorName, int? httpStatus)
    {
        // A null result from the navigation rules means the state stays as it is.
        if (ShellStateLogic.FromNavigation(success, webErrorName, httpStatus) is not { } next)
        {
            return;
        }

        State = next;
        if (next == ShellState.Offline)
        {
            // Only the Offline outcome is reported to the connectivity service; it returns before
            // the Online bookkeeping runs.
            _connectivity.ReportNavigationFailure();
            return;
        }

        if (next == ShellState.Online)
        {
            // A successful load resets the one-reload-per-outage flag, so the next outage can
            // trigger another automatic reload.
            _reloadedForThisOutage = false;
            _hasLoadedPage = true;
        }
    }

    public void NavigateToPath(string path)
    {
        // The launcher flag is appended with "&" when the path already has a query: "/games?id=5"
        // becomes base + "/games?id=5&launcher=1", and "/" becomes base + "/?launcher=1".
        var separator = path.Contains('?') ? "&" : "?";
        var url = _baseUrl + path + separator + "launcher=1";
        RaiseCover();
        // Setting CurrentUrl to the same value raises no change notification, so a repeat
        // navigation to the same address is sent through NavigateRequested instead.
        if (string.Equals(CurrentUrl, url, StringComparison.Ordinal))
        {
            NavigateRequested?.Invoke(this, url);
            return;
        }

        CurrentUrl = url;
    }

    // Compares the cookie observed on the page with the desktop account and signs in, signs out,
    // or writes the desktop token to the page as decided by the sync rules.
    public async Task ReconcileSessionCookieAsync(string? cookieValue)
    {
        // The decision is taken before the seen-flag and cached token are updated below, so it
        // sees the state from before this cookie was observed.
        var action = AccountCookieSync.Decide(cookieValue, _account.Current, _cookieSeenThisRun, DateTime.UtcNow);
        if (!string.IsNullOrWhiteSpace(cookieValue))
        {
            // A blank or whitespace cookie value does not count as observed and leaves the cached
            // token unchanged.
            _cookieSeenThisRun = true;
            _cookieToken = cookieValue.Trim();
        }

        switch (action)
        {
            case CookieSyncAction.SignIn:
                await _account.SignInAsync(cookieValue!, CancellationToken.None);
                break;
            case CookieSyncAction.SignOut:
                // The cached token is cleared before signing out, so the account Changed handler
                // finds no page cookie and does not send a clear request.
                _cookieToken = null;
                await _account.SignOutAsync(CancellationToken.None);
                break;
            case CookieSyncAction.WriteCookie:
                // Each distinct desktop token is written at most once; repeated reconciles with
                // the same session do nothing.
                if (_account.Current is { } session && !string.Equals(_lastWrittenToken, session.Token, StringComparison.Ordinal))
                {
                    _lastWrittenToken = session.Token;
                    _cookieToken = session.Token;
                    _cookieSeenThisRun = true;
                    SessionCookieRequested?.Invoke(this, new SessionCookieRequest(session.Token, session.ExpiresAtUtc, Reload: true));
                }
                break;
        }
    }

    // Desktop sign-in, sign-out or account deletion is mirrored to the page by writing or clearing its session cookie.
    private void OnAccountChanged(object? sender, EventArgs e)
    {
        if (_account.Current is not { } signedIn)
        {
            // Desktop sign-out: the page's cookie is cleared.
            if (_cookieToken is null)
            {
                // The page has no cookie; nothing to clear.
                return;
            }

            _cookieToken = null;
            // Redirect is requested only when the account state is SignedOut.
            SessionCookieRequested?.Invoke(this, new SessionCookieRequest(null, null, _account.State == Domain.Account.AccountState.SignedOut));
            return;
        }

        // Ordinal comparison: when the page already holds exactly this token, the write is
        // skipped, which also stops the write made by a web-side sign-in from echoing back.
        if (string.Equals(_cookieToken, signedIn.Token, StringComparison.Ordinal))
        {
            // The page already holds this token; no write is needed.
            return;
        }

        _cookieToken = signedIn.Token;
        _cookieSeenThisRun = true;
        _lastWrittenToken = signedIn.Token;
        // The pending target is taken and cleared in one step so it is used by a single sign-in
        // only.
        var pending = _pendingLoginTarget;
        _pendingLoginTarget = null;
        // With a pending sign-in target the page is sent there; otherwise it is reloaded with the new cookie.
        SessionCookieRequested?.Invoke(this, pending is null
            ? new SessionCookieRequest(signedIn.Token, signedIn.ExpiresAtUtc, Reload: true)
            : new SessionCookieRequest(signedIn.Token, signedIn.ExpiresAtUtc, Reload: false, NavigateToPath: pending));
    }

    // The site's library page is shown by the application's native library screen instead of the embedded browser.
    public bool TryInterceptLibrary(string? uri)
    {
        if (!LibraryRedirect.IsLibraryPage(uri, _baseUrl))
        {
            return false;
        }

        // Without a page shown yet, the state stays Loading rather than Online, so the content
        // area is not treated as showing a live site.
        State = _hasLoadedPage ? ShellState.Online : ShellState.Loading;
        // Navigation to the native screen is queued on the dispatcher instead of run inside the
        // navigation callback; with no application, nothing is navigated.
        System.Windows.Application.Current?.Dispatcher.BeginInvoke(() => _navigation.NavigateToLibrary());
        return true;
    }

    // The site's login page is replaced by the desktop sign-in: a signed-in user gets the current cookie
    // written to the page right away; a guest sees the desktop sign-in dialog first and gets the cookie
    // after signing in. On cancel the user stays on the current page.
    public bool TryInterceptWebLogin(string? uri)
    {
        if (WebLoginRedirect.TryGetTarget(uri, _baseUrl) is not { } target)
        {
            return false;
        }

        // Same rule as the library intercept: Online only once a page has been shown.
        State = _hasLoadedPage ? ShellState.Online : ShellState.Loading;
        var dispatcher = System.Windows.Application.Current?.Dispatcher;
        // The sign-in is started through the dispatcher so the navigation event finishes first.
        // Without a dispatcher the request is dropped and the page stays where it is.
        if (dispatcher is null || dispatcher.CheckAccess())
        {
            dispatcher?.BeginInvoke(() => _ = ContinueWebLoginAsync(target));
        }
        else
        {
            dispatcher.BeginInvoke(() => _ = ContinueWebLoginAsync(target));
        }

        return true;
    }

    private async Task ContinueWebLoginAsync(string target)
    {
        if (_account.Current is { } signedIn)
        {
            // The token is recorded as written and as held by the page before the request goes
            // out, so the account Changed handler and a later reconcile do not write it again.
            _lastWrittenToken = signedIn.Token;
            _cookieToken = signedIn.Token;
            _cookieSeenThisRun = true;
            SessionCookieRequested?.Invoke(this, new SessionCookieRequest(signedIn.Token, signedIn.ExpiresAtUtc, Reload: false, NavigateToPath: target));
            return;
        }

        // The target is set before the dialog opens so that OnAccountChanged, raised during a
        // successful sign-in, sends the page to it.
        _pendingLoginTarget = target;
        try
        {
            if (!await _accountDialogs.ShowSignInAsync("برای دیدن این بخش وارد حساب خود شوید."))
            {
                // On cancel, the target is dropped so a later unrelated sign-in does not navigate
                // there.
                _pendingLoginTarget = null;
                if (!_hasLoadedPage)
                {
                    // No page has been shown yet; fall back to the home page.
                    NavigateToPath("/");
                }
            }
        }
        finally
        {
            // The target is cleared on every path, including an exception from the dialog.
            _pendingLoginTarget = null;
        }
    }

    public void OnProcessFailed()
    {
        State = ShellState.Crashed;
    }

    public void OnRuntimeMissing()
    {
        State = ShellState.RuntimeMissing;
    }

    private void OnConnectivityChanged(object? sender, ConnectivityState state)
    {
        if (state == ConnectivityState.Offline)
        {
            // A new outage allows one more reload on recovery.
            _reloadedForThisOutage = false;
            return;
        }

        // Only the first Online transition per outage reloads; states other than Online and
        // Offline do nothing here.
        if (state == ConnectivityState.Online
            && ShellStateLogic.ShouldReloadOnRecovery(State, connectivityRestored: true, _reloadedForThisOutage))
        {
            _reloadedForThisOutage = true;
            ReloadRequested?.Invoke(this, EventArgs.Empty);
        }
    }

    // Handles a message posted by the page; messages from other origins are rejected.
    public async Task HandleBridgeMessageAsync(string rawJson, string? sourceUri = null)
    {
        // The origin is checked before any parsing; messages without a source address are judged
        // by the same origin rule.
        if (!ShellStateLogic.IsTrustedBridgeOrigin(sourceUri, _baseUrl))
        {
            Trace.TraceWarning("Bridge message rejected: untrusted origin '" + sourceUri + "'.");
            return;
        }

        try
        {
            using var document = JsonDocument.Parse(rawJson);
            var root = document.RootElement;
            var type = root.TryGetProperty("type", out var typeElement) ? typeElement.GetString() : null;
            // Game-panel messages go to their own handler; any type other than these and
            // "start-download" is ignored.
            if (type is "get-game-state" or "play-game" or "install-game" or "open-game-details")
            {
                await HandleGamePanelMessageAsync(type, root);
                return;
            }

            if (type != "start-download")
            {
                return;
            }

            // A missing or non-integer contentId throws; only a JsonException is caught below, so
            // other failures propagate to the caller.
            var contentId = root.GetProperty("contentId").GetInt32();
            var boxTitle = root.TryGetProperty("boxTitle", out var boxElement)
                ? boxElement.GetString() ?? string.Empty
                : string.Empty;

            var detailResult = await _detailService.GetDetailAsync(contentId, CancellationToken.None);
            if (detailResult.IsFailure)
            {
                _notificationService.ShowDownloadError("دانلود", boxTitle, detailResult.Error.Message);
                return;
            }

            var detail = detailResult.Value;
            // The box is matched by exact, case-sensitive title; with duplicate titles the first
            // one is used.
            var box = detail.DownloadBoxes.FirstOrDefault(b => b.Title == boxTitle);
            if (box is null)
            {
                _notificationService.ShowDownloadError(detail.Title, boxTitle, "این باکس دانلود پیدا نشد.");
                return;
            }

            var displayTitle = string.IsNullOrWhiteSpace(detail.PersianTitle) ? detail.Title : detail.PersianTitle;
            var entitlement = await _entitled.ResolveAsync(contentId, box, CancellationToken.None);
            // A sign-in-required or expired-session result offers the sign-in dialog once; only a
            // completed sign-in triggers one more resolve, and any other outcome falls through to
            // the CanProceed check.
            if (entitlement.Outcome is EntitlementOutcome.SignInRequired or EntitlementOutcome.SessionExpired
                && await _accountDialogs.ShowSignInAsync(entitlement.Message))
            {
                entitlement = await _entitled.ResolveAsync(contentId, box, CancellationToken.None);
            }

            if (!entitlement.CanProceed)
            {
                _notificationService.ShowDownloadError(displayTitle, box.Title, entitlement.Message);
                return;
            }

            // The box returned by the entitlement replaces the one from the content detail and is
            // used for the rest of the download.
            box = entitlement.Box;
            var (confirmed, destinationFolder, shortcuts) = await ConfirmDownloadAsync(detail, displayTitle, box);
            if (!confirmed)
            {
                return;
            }

            // The shortcut choice is saved before the download starts, even if starting it then
            // fails.
            await _shortcutPreferences.SetAsync(contentId, shortcuts, CancellationToken.None);
            var startResult = await _downloadOrchestrator.StartDownloadAsync(contentId, displayTitle, box, detail.CoverImageUrl, destinationFolder, CancellationToken.None);
            if (startResult.IsFailure)
            {
                _notificationService.ShowDownloadError(displayTitle, box.Title, startResult.Error.Message);
            }
        }
        catch (JsonException)
        {
        }
    }

    private async Task HandleGamePanelMessageAsync(string type, JsonElement root)
    {
        // A missing, non-integer, zero or negative contentId is dropped with no reply.
        if (!root.TryGetProperty("contentId", out var idElement) || !idElement.TryGetInt32(out var contentId) || contentId <= 0)
        {
            return;
        }

        // The latest game asked about becomes the watched one; play and download messages for
        // other games are not pushed to the page.
        _watchedGameId = contentId;
        var state = await _gameState.GetAsync(contentId, CancellationToken.None);
        if (type == "play-game" && state.CanPlay)
        {
            // Only a JSON true selects the translated launch; false, strings or a missing property
            // use the normal launch.
            if (root.TryGetProperty("translated", out var translated) && translated.ValueKind == JsonValueKind.True)
            {
                await _launch.PlayTranslatedAsync(contentId, state.Title);
            }
            else
            {
                await _launch.PlayAsync(contentId, state.Title);
            }
        }
        else if (type == "open-game-details")
        {
            // Details open only for games whose state is not "none"; this branch returns without
            // pushing state.
            if (state.State != "none")
            {
                // Invoke runs the navigation on the UI thread; with no application it is skipped.
                System.Windows.Application.Current?.Dispatcher.Invoke(() => _navigation.NavigateToGameDetails(contentId));
            }

            return;
        }
        else if (type == "install-game" && state.CanInstall)
        {
            var installResult = await _gameState.StartInstallAsync(contentId, CancellationToken.None);
            if (installResult.IsFailure)
            {
                _notificationService.ShowInstallError(state.Title, installResult.Error.Message, null, null);
            }
        }

        // State is pushed after play and install, and also when play or install was not allowed,
        // so the page is brought up to date.
        await PushStateAsync(contentId);
    }

    private async Task PushWatchedStateAsync(int contentId)
    {
        if (_watchedGameId == contentId)
        {
            await PushStateAsync(contentId);
        }
    }

    private async Task PushStateAsync(int contentId)
    {
        try
        {
            var current = await _gameState.GetAsync(contentId, CancellationToken.None);
            var payload = JsonSerializer.Serialize(new
            {
                Type = "game-state",
                current.ContentId,
                current.State,
                current.Version,
                current.CanPlay,
                CanPlayTranslated = current.CanPlayTranslated && _launch.IsTranslatorEnabled,
                current.CanInstall,
                current.UpdateAvailable,
                current.LatestVersion,
                current.PlayedMinutes,
                current.LastPlayedAtUtc,
                current.DownloadPercent,
                current.BoxTitle,
            }, BridgeJson);
            WebMessageRequested?.Invoke(this, payload);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            Trace.TraceWarning("Game state could not be pushed: " + ex.GetType().Name);
        }
    }

    private async Task<(bool Confirmed, string DestinationFolder, ShortcutChoice Shortcuts)> ConfirmDownloadAsync(ContentDetail detail, string displayTitle, DownloadBox box)
    {
        var settings = await _settingsService.GetAsync(CancellationToken.None);
        var comparison = await _comparisonFactory.CreateAsync(detail, displayTitle, box.TotalSizeMb, settings.DownloadFolder, _downloadFolders);
        foreach (var folder in await _downloadFolders.GetAsync(CancellationToken.None))
        {
            comparison.Folders.Add(folder.Path);
        }

        // The selected folder is placed first when not already listed, compared without regard to
        // case.
        if (!comparison.Folders.Contains(comparison.SelectedFolder, StringComparer.OrdinalIgnoreCase))
        {
            comparison.Folders.Insert(0, comparison.SelectedFolder);
        }

        var confirmed = await _hardwareComparisonDialogService.ShowComparisonAsync(comparison);
        return (confirmed, comparison.SelectedFolder, new ShortcutChoice(comparison.CreateDesktopShortcut, comparison.CreateStartMenuShortcut));
    }

    private static HardwareItem? FirstItem(IReadOnlyList<HardwareItem>? items)
    {
        return items is { Count: > 0 } ? items[0] : null;
    }

    [RelayCommand]
    private void Retry()
    {
        // A manual retry also resets the outage flag, so one automatic reload is available again
        // after it.
        State = ShellState.Loading;
        _reloadedForThisOutage = false;
        ReloadRequested?.Invoke(this, EventArgs.Empty);
    }

    [RelayCommand]
    private void OpenDashboard() => _navigation.NavigateToDashboard();

    [RelayCommand]
    private void OpenMyGames() => _navigation.NavigateToInstalledGames();
}
