/*
 * Builds the home dashboard from eight sections that load independently. Each section is made by
 * Section with a loader that fills section.Content and returns whether it has anything to show.
 * RefreshAsync runs on play-session, download and favorite messages and when the translator toggle
 * changes. It sets IsNewUser from the library count, then refreshes every section in parallel,
 * with an interlocked flag that drops overlapping refreshes. The Activity section reuses one chart
 * view model whose range and mode are saved to chart preferences, and bucket clicks are resolved
 * against the windows recorded by the last activity load. Row sections fetch 16 items and show 15,
 * adding a show-more command that opens a full list served by LoadFullListAsync.
 */
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Input;
using System.Windows.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using GalteNo.AppServices;
using GalteNo.AppServices.Messages;
using GalteNo.Common.Formatting;
using GalteNo.UI.Services;
using GalteNo.UI.Views.Controls;
using Wpf.Ui.Controls;

namespace GalteNo.UI.ViewModels;

/// <summary>Home screen: composable sections load independently; a brand-new install
/// sees a first-use empty state.</summary>
public sealed partial class DashboardViewModel : ObservableObject
{
    /// <summary>
    /// Number of games requested for the Recent row; the Continue section asks for only one.
    /// </summary>
    private const int RecentCount = 5;
    private readonly IDashboardService _dashboard;
    private readonly ILibraryService _library;
    private readonly IPlaySessionService _playSessions;
    private readonly IGameLaunchActions _launch;
    private readonly ITranslatorFeature _translatorFeature;
    private readonly INavigationService _navigation;
    /// <summary>
    /// Ticks only between OnShown and OnHidden, and each tick refreshes only the Stats section.
    /// </summary>
    private readonly DispatcherTimer _activeTimer;
    private readonly IChartPreferences _chartPreferences;
    /// <summary>
    /// Holds 0 or 1 and is flipped with Interlocked.Exchange. A RefreshAsync call made while
    /// another is running returns at once, so that request is dropped rather than queued.
    /// </summary>
    private int _refreshing;
    /// <summary>
    /// A single chart instance is reused across Activity loads; each load mutates its properties
    /// and sets it again as the section content.
    /// </summary>
    private readonly ActivityChartViewModel _chart = new();
    private ChartRange _chartRange = ChartRange.Week;
    /// <summary>
    /// From, To and Title of each bar from the most recent activity load, in bar order.
    /// SelectBucketAsync maps a clicked bar index to its window here. It is empty before the first
    /// load, so clicks made before then are ignored.
    /// </summary>
    private List<(DateTime From, DateTime To, string Title)> _chartWindows = [];

    public DashboardViewModel(IDashboardService dashboard, ILibraryService library,
        IPlaySessionService playSessions,
        IGameLaunchActions launch, ITranslatorFeature translatorFeature, INavigationService navigation,
        AccountStatusViewModel account, IAppMessenger messenger, IChartPreferences chartPreferences)
    {
        _chartPreferences = chartPreferences;
        Account = account;
        _dashboard = dashboard;
        _library = library;
        _playSessions = playSessions;
        _launch = launch;
        _translatorFeature = translatorFeature;
        _navigation = navigation;
        // Missing or unparsable saved values fall back to Week and Bars.
        _chartRange = Enum.TryParse<ChartRange>(chartPreferences.Current.DashboardRange, out var savedRange)
            ? savedRange
            : ChartRange.Week;
        _chart.Mode = Enum.TryParse<ChartMode>(chartPreferences.Current.Mode, out var savedMode)
            ? savedMode
            : ChartMode.Bars;
        // Mode is restored above before this handler is attached, so the restore itself does not
        // trigger a save. Later mode changes start a save without awaiting it.
        _chart.PropertyChanged += (_, e) =>
        {
            if (e.PropertyName == nameof(ActivityChartViewModel.Mode))
                _ = _chartPreferences.SaveAsync(_chartPreferences.Current with { Mode = _chart.Mode.ToString() });
        };
        // The view passes the range as a string; anything that does not parse becomes Week.
        _chart.SelectRange = new AsyncRelayCommand<string?>(range =>
            SelectChartRangeAsync(Enum.TryParse<ChartRange>(range, out var value) ? value : ChartRange.Week));
        _chart.SelectBucket = new AsyncRelayCommand<object?>(SelectBucketAsync);

        // Continue, Activity, PlayNext and Suggestions pass hideWhenEmpty: true; the section view
        // model decides what that flag does.
        Continue = Section("continue", "ادامه\u200Cی بازی", "هنوز بازی\u200Cای اجرا نکرده\u200Cاید",
            "بعد از اولین اجرا، آخرین بازی شما اینجا برای ادامه می\u200Cآید.", SymbolRegular.Games24, LoadContinueAsync, hideWhenEmpty: true);
        Recent = Section("recent", "اجراهای اخیر", "هنوز بازی\u200Cای اجرا نکرده\u200Cاید",
            "بازی\u200Cهایی که از لانچر اجرا کنید اینجا برای دسترسی سریع می\u200Cآیند.", SymbolRegular.Games24, LoadRecentAsync);
        Stats = Section("stats", "در یک نگاه", "اطلاعاتی نیست",
            "تعداد بازی\u200Cها، زمان بازی و حجم اینجا نمایش داده می\u200Cشود.", SymbolRegular.DataBarVertical24, LoadStatsAsync);
        Activity = Section("activity", string.Empty, "هنوز زمانی ثبت نشده",
            "پس از چند بار بازی\u200Cکردن، نمودار فعالیت شما اینجا نمایش داده می\u200Cشود.", SymbolRegular.DataBarVertical24, LoadActivityAsync, hideWhenEmpty: true);
        Favorites = Section("favorites", "علاقه\u200Cمندی\u200Cها", "فهرست علاقه\u200Cمندی\u200Cها خالی است",
            "بازی\u200Cهایی که در سایت علامت می\u200Cزنید اینجا برای دسترسی سریع دیده می\u200Cشوند.", SymbolRegular.Heart24, LoadFavoritesAsync);
        Added = Section("added", "اضافه\u200Cشده\u200Cهای اخیر", "هنوز بازی\u200Cای نصب یا دانلود نشده",
            "آخرین بازی\u200Cهای نصب یا دانلودشده اینجا می\u200Cآیند.", SymbolRegular.ArrowDownload24, LoadAddedAsync);
        PlayNext = Section("playnext", "بعدی چه بازی کنم؟", "همه\u200Cی بازی\u200Cهای شما حداقل یک\u200Cبار اجرا شده\u200Cاند",
            "بازی\u200Cهایی که روی این رایانه دارید و هنوز اجرا نکرده\u200Cاید اینجا می\u200Cآیند.", SymbolRegular.Games24, LoadPlayNextAsync, hideWhenEmpty: true);
        Suggestions = Section("suggestions", "برای شما", "پیشنهادی نیست",
            "بر اساس پلتفرم و ویژگی بازی\u200Cهای شما از فهرست ذخیره\u200Cشده پیشنهاد می\u200Cشود.", SymbolRegular.Games24, LoadSuggestionsAsync, hideWhenEmpty: true);

        // This order is the display order, with Activity first. It is also the exact set
        // RefreshAsync refreshes, so a section left out of this list would never reload.
        Sections = [Activity, Continue, Recent, Stats, Favorites, Added, PlayNext, Suggestions];

        // Each message starts a full refresh whose task is discarded. The translator handler below
        // is marshalled through the dispatcher and does nothing when there is no current
        // Application.
        messenger.Subscribe<PlaySessionChangedMessage>(this, _ => RefreshAsync());
        messenger.Subscribe<DownloadCompletedMessage>(this, _ => RefreshAsync());
        messenger.Subscribe<FavoriteChangedMessage>(this, _ => RefreshAsync());
        // The toggle controls actions on installed games on this page.
        _translatorFeature.Changed += (_, _) => Application.Current?.Dispatcher.InvokeAsync(() => RefreshAsync());

        // Three seconds lets figures such as the active download count update while the page is
        // visible without reloading the other sections.
        _activeTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(3) };
        _activeTimer.Tick += async (_, _) => await Stats.RefreshAsync();
    }

    /// <summary>
    /// True only when the library returns zero items; a failed library load leaves it false.
    /// HasLoadedOnce becomes true after the first completed refresh and is never reset here.
    /// </summary>
    [ObservableProperty] private bool _isNewUser;
    [ObservableProperty] private bool _hasLoadedOnce;

    /// <summary>Cross-page navigation so the new-user empty state doesn't need
    /// direct code-behind access to the Home / Library pages.</summary>
    [RelayCommand]
    private void OpenHome() => _navigation.NavigateToHome();

    [RelayCommand]
    private void OpenMyGames() => _navigation.NavigateToInstalledGames();

    public AccountStatusViewModel Account { get; }
    public ObservableCollection<DashboardSectionViewModel> Sections { get; }
    public DashboardSectionViewModel Continue { get; }
    public DashboardSectionViewModel Recent { get; }
    public DashboardSectionViewModel Stats { get; }
    public DashboardSectionViewModel Activity { get; }
    public DashboardSectionViewModel Favorites { get; }
    public DashboardSectionViewModel Added { get; }
    public DashboardSectionViewModel PlayNext { get; }
    public DashboardSectionViewModel Suggestions { get; }

    /// <summary>
    /// The view must pair these calls; the timer keeps ticking until OnHidden runs.
    /// </summary>
    public void OnShown() => _activeTimer.Start();

    public void OnHidden() => _activeTimer.Stop();

    /// <summary>
    /// The loader needs the section it fills, but the section exists only after its constructor
    /// returns. The closure therefore captures self and reads it later, when the section loads, by
    /// which time it has been assigned.
    /// </summary>
    private static DashboardSectionViewModel Section(string key, string title, string emptyTitle,
        string emptyDescription, SymbolRegular icon,
        Func<DashboardSectionViewModel, CancellationToken, Task<bool>> load, bool hideWhenEmpty = false)
    {
        DashboardSectionViewModel? self = null;
        self = new DashboardSectionViewModel(key, title, emptyTitle, emptyDescription, icon,
            ct => load(self!, ct), hideWhenEmpty);
        return self;
    }

    // ---- Command factories ----
    private AsyncRelayCommand PlayCommand(DashboardGame game) =>
        new(() => _launch.PlayAsync(game.ContentId, game.Title));

    /// <summary>
    /// Checked when the card is built. A later toggle of the feature raises Changed, which
    /// refreshes the page and rebuilds the cards.
    /// </summary>
    private AsyncRelayCommand? PlayTranslatedCommand(DashboardGame game) =>
        game.HasTranslationProfile && _translatorFeature.IsEnabled
            ? new AsyncRelayCommand(() => _launch.PlayTranslatedAsync(game.ContentId, game.Title))
            : null;

    /// <summary>
    /// A content id of 42 gives the web path "/content/42".
    /// </summary>
    private RelayCommand OpenOnWebsiteCommand(DashboardGame game) =>
        new(() => _navigation.NavigateToWebPath($"/content/{game.ContentId}"));

    private DashboardGameCardViewModel Card(DashboardGame game, string subtitle,
        bool websiteWhenNotInstalled = false)
    {
        // Installed games get Play. Uninstalled games get the website command only when the caller
        // asks for it (favorites and suggestions); otherwise there is no primary action.
        ICommand? primary = game.IsInstalled
            ? PlayCommand(game)
            : websiteWhenNotInstalled ? OpenOnWebsiteCommand(game) : null;
        // Details are offered when the game is installed, has an added time, or has any recorded
        // play time.
        RelayCommand? details = game.IsInstalled
            || game.AddedAtUtc is not null
            || game.TotalPlayed > TimeSpan.Zero
                ? new RelayCommand(() => _navigation.NavigateToGameDetails(game.ContentId))
                : null;

        // Genres are not loaded here; the card receives a callback that fetches them by content
        // id.
        return new DashboardGameCardViewModel(game, subtitle, primary,
            PlayTranslatedCommand(game), details,
            id => _dashboard.GetGenresAsync(id));
    }

    /// <summary>Last-played status line: "در حال اجرا" / relative date / "هنوز اجرا نشده".</summary>
    private static string LastPlayedLine(DashboardGame game)
    {
        // A running game takes precedence over its last-played date. The UTC time is converted to
        // local time before being formatted relative to DateTime.Now.
        if (game.IsRunning) return "در حال اجرا";
        return game.LastPlayedUtc is { } played
            ? PersianFormat.Relative(played.ToLocalTime(), DateTime.Now)
            : "هنوز اجرا نشده";
    }

    /// <summary>
    /// Runs the action inline when there is no Application or the caller is already on the UI
    /// thread. Otherwise it queues the action on the dispatcher and returns that operation's task.
    /// </summary>
    private static Task OnUiAsync(Action action)
    {
        var dispatcher = Application.Current?.Dispatcher;
        if (dispatcher is null || dispatcher.CheckAccess())
        {
            action();
            return Task.CompletedTask;
        }
        return dispatcher.InvokeAsync(action).Task;
    }

    // ---- Cross-section refresh: a new session, download or favorite refreshes
    // every section together ----
    public async Task RefreshAsync()
    {
        // Exchange returns the previous value, and 1 means a refresh is already in progress.
        if (Interlocked.Exchange(ref _refreshing, 1) == 1) return;
        try
        {
            // An error other than cancellation sets IsNewUser to false, so a load failure is not
            // shown as a first-use screen. Cancellation propagates, and the finally block still
            // clears the flag.
            try { IsNewUser = (await _library.GetLibraryAsync()).Count == 0; }
            catch (Exception ex) when (ex is not OperationCanceledException) { IsNewUser = false; }

            // All sections load concurrently. ConfigureAwait(true) resumes on the captured context
            // before HasLoadedOnce is set.
            await Task.WhenAll(Sections.Select(s => s.RefreshAsync())).ConfigureAwait(true);
            HasLoadedOnce = true;
        }
        finally { Interlocked.Exchange(ref _refreshing, 0); }
    }

    // ---- Section loaders (the return value tells the section whether it is empty) ----
    private async Task<bool> LoadContinueAsync(DashboardSectionViewModel section, CancellationToken ct)
    {
        // ConfigureAwait(false) means the rest of each loader, including the Content assignment,
        // may run off the UI thread.
        var games = await _dashboard.GetRecentlyPlayedAsync(1, ct).ConfigureAwait(false);
        if (games.Count == 0) return false;

        var game = games[0];
        var lastPlayed = LastPlayedLine(game);
        // Play time under one whole minute shows the not-yet-recorded text; for example, 40
        // seconds gives TotalMinutes 0.67.
        var vm = new ContinuePlayingViewModel(
            Card(game, lastPlayed),
            "آخرین اجرا: " + lastPlayed,
            // Keep the label away from a misleading "0".
            game.TotalPlayed.TotalMinutes >= 1
                ? "مدت کل بازی: " + PersianFormat.Duration(game.TotalPlayed)
                : "مدت کل بازی: هنوز ثبت نشده");
        section.Content = vm;
        return true;
    }

    private async Task<bool> LoadRecentAsync(DashboardSectionViewModel section, CancellationToken ct)
    {
        // Up to RecentCount (5) cards, each carrying its last-played line.
        var games = await _dashboard.GetRecentlyPlayedAsync(RecentCount, ct).ConfigureAwait(false);
        if (games.Count == 0) return false;

        section.Content = new GameRowViewModel(games.Select(g => Card(g, LastPlayedLine(g))));
        return true;
    }

    private async Task<bool> LoadStatsAsync(DashboardSectionViewModel section, CancellationToken ct)
    {
        // Always returns true, so Stats is never treated as empty even when every figure is zero.
        var stats = await _dashboard.GetStatsAsync(ct).ConfigureAwait(false);
        // Six cards. Play time under a minute shows a dash, and the active-downloads subtitle
        // changes when the count is zero.
        section.Content = new StatsRowViewModel(new[]
        {
            new StatCardViewModel("بازی نصب\u200Cشده",
                PersianFormat.Number(stats.InstalledCount),
                "روی این رایانه", SymbolRegular.Games24),
            new StatCardViewModel("زمان بازی",
                stats.TotalPlayed.TotalMinutes >= 1 ? PersianFormat.Duration(stats.TotalPlayed) : "—",
                "از اجراهای لانچر", SymbolRegular.Clock24),
            new StatCardViewModel("حجم فایل\u200Cها",
                PersianFormat.Bytes(stats.UsedBytes),
                "دانلودشده توسط لانچر", SymbolRegular.HardDrive24),
            new StatCardViewModel("دانلود فعال",
                PersianFormat.Number(stats.ActiveDownloads),
                stats.ActiveDownloads == 0 ? "چیزی در حال دانلود نیست" : "در حال دانلود",
                SymbolRegular.ArrowDownload24),
            new StatCardViewModel("تعداد دانلود",
                PersianFormat.Number(stats.DownloadCount),
                "از ابتدا تا امروز", SymbolRegular.ArrowDownload24),
            new StatCardViewModel("بازی اجراشده",
                PersianFormat.Number(stats.PlayedGameCount),
                "حداقل یک\u200Cبار اجرا شده", SymbolRegular.SlideLayout20),
        });
        return true;
    }

    private void OpenDownloads() => _navigation.NavigateToDownloads();

    private async Task SelectChartRangeAsync(ChartRange range)
    {
        // Reselecting the current range does nothing. A new range is saved without awaiting the
        // save, and only the Activity section reloads.
        if (_chartRange == range) return;
        _chartRange = range;
        _ = _chartPreferences.SaveAsync(_chartPreferences.Current with { DashboardRange = range.ToString() });
        await Activity.RefreshAsync();
    }

    private async Task<bool> LoadActivityAsync(DashboardSectionViewModel section, CancellationToken ct)
    {
        // With no recorded play time at all, the section reports empty and none of the chart
        // queries run.
        if (await _playSessions.GetTotalAsync(ct).ConfigureAwait(false) == TimeSpan.Zero)
            return false;

        // The range is read once so that a range change mid-load cannot mix two ranges in one
        // chart.
        var range = _chartRange;
        var now = DateTime.Now;
        // The returned seconds list is indexed in parallel with plan, with one entry per window.
        var plan = ActivityChartPlan.WindowsFor(range, now);
        // One round-trip for all buckets.
        var seconds = await _playSessions.GetWindowSecondsAsync(
            plan.Select(w => (w.From, w.To)).ToList(), contentId: null, ct).ConfigureAwait(false);

        // Headline figures: the selected range plus the equal period just before it.
        var todayKey = DateOnly.FromDateTime(now);
        var span = await _playSessions.GetRangeSummaryAsync(DateOnly.FromDateTime(plan[0].From), todayKey,
            null, ct).ConfigureAwait(false);
        // Counts days inclusively from the first window's start to today, with a minimum of 1. If
        // the plan starts on day 100 and today is day 106, spanDays is 7 and the comparison period
        // runs from day 93 to day 99.
        var spanDays = Math.Max(1, todayKey.DayNumber - DateOnly.FromDateTime(plan[0].From).DayNumber + 1);
        var periodStart = DateOnly.FromDateTime(plan[0].From).AddDays(-spanDays);
        var before = await _playSessions.GetRangeSummaryAsync(periodStart,
            DateOnly.FromDateTime(plan[0].From).AddDays(-1), null, ct).ConfigureAwait(false);

        // The top six games. Each bar length is relative to the leader, so 3 hours and 1.5 hours
        // give 1.0 and 0.5. The rank is i + 1.
        var top = await _dashboard.GetMostPlayedAsync(6, ct).ConfigureAwait(false);
        var maxTop = top.Count == 0 ? 0 : top.Max(g => g.TotalPlayed.TotalSeconds);
        var topItems = top.Select((g, i) => new MostPlayedItemViewModel(
            Card(g, PersianFormat.Duration(g.TotalPlayed)),
            maxTop > 0 ? g.TotalPlayed.TotalSeconds / maxTop : 0,
            PersianFormat.Duration(g.TotalPlayed), i + 1)).ToList();

        // Each bar's key is its index, matching _chartWindows. The tooltip shows the no-play text
        // for windows under 60 seconds.
        var bars = plan.Select((w, i) => new ChartBarItem(
            w.Label, seconds[i], ActivityChartPlan.ValueText(seconds[i]),
            w.Title + ": " + (seconds[i] >= 60
                ? PersianFormat.DurationSeconds(seconds[i])
                : "بدون بازی"),
            i)).ToList();

        // Publish on the UI thread.
        await OnUiAsync(() =>
        {
            // Assigned inside OnUiAsync because the loader has resumed off the UI thread. Any
            // selection is cleared because old bucket indices belong to the previous plan.
            _chartWindows = plan.Select(w => (w.From, w.To, w.Title)).ToList();
            _chart.Bars = bars;
            _chart.TopGames = topItems;
            _chart.Range = range;
            _chart.SelectedKey = null;
            _chart.SelectedGames = [];
            _chart.SelectedTitle = string.Empty;
            _chart.TotalText = span.TotalSeconds >= 60
                ? "مجموع: " + PersianFormat.DurationSeconds(span.TotalSeconds)
                : "مجموع: بدون بازی در این بازه";
            // No daily average for Today; otherwise it is the span total divided by spanDays.
            _chart.AverageText = range == ChartRange.Today
                ? string.Empty
                : "میانگین روزانه: " + PersianFormat.DurationSeconds(span.TotalSeconds / spanDays);
            _chart.CompareText = ActivityChartPlan.CompareText(span.TotalSeconds, before.TotalSeconds);
            _chart.SessionsText = "تعداد اجرا: " + PersianFormat.Number(span.SessionCount);
            // The longest-session line appears only when some session was recorded.
            _chart.LongestText = span.LongestSessionSeconds > 0
                ? "طولانی\u200Cترین اجرا: " + PersianFormat.DurationSeconds(span.LongestSessionSeconds)
                : string.Empty;
        }).ConfigureAwait(false);
        // Set after the chart is fully updated so the section reports content with current
        // figures.
        section.Content = _chart;
        return true;
    }

    private async Task SelectBucketAsync(object? key)
    {
        // Ignores keys that are not an int or fall outside the current windows.
        if (key is not int index || index < 0 || index >= _chartWindows.Count) return;
        // Clicking the already selected bar clears the selection.
        if (_chart.SelectedKey is int current && current == index)
        {
            _chart.ClearSelection.Execute(null);
            return;
        }

        var window = _chartWindows[index];
        _chart.SelectedKey = index;
        _chart.SelectedGames = [];
        _chart.SelectedTitle = window.Title;
        // The call has no cancellation token. After it returns, the code checks that this bucket
        // is still selected, so results from an earlier click are dropped if the user has moved
        // on.
        var games = await _dashboard.GetPlayedInWindowAsync(window.From, window.To);
        if (_chart.SelectedKey is not int keyAfter || keyAfter != index) return;

        // Bars are relative to the biggest game in the window, and the title shows the summed play
        // time of all games in it.
        var max = games.Count == 0 ? 0 : games.Max(g => g.TotalPlayed.TotalSeconds);
        var total = TimeSpan.FromSeconds(games.Sum(g => g.TotalPlayed.TotalSeconds));
        _chart.SelectedTitle = games.Count == 0
            ? window.Title + " · بازی\u200Cای اجرا نشده"
            : window.Title + " · " + PersianFormat.Duration(total);
        _chart.SelectedGames = games.Select((g, i) => new MostPlayedItemViewModel(
            Card(g, PersianFormat.Duration(g.TotalPlayed)),
            max > 0 ? g.TotalPlayed.TotalSeconds / max : 0,
            PersianFormat.Duration(g.TotalPlayed), i + 1)).ToList();
    }

    // One request for up to 16 (enough to render 15 and know whether to show "see more").
    private const int RowCount = 15;
    /// <summary>
    /// One more than RowCount: 16 results mean at least one is hidden, so show-more appears; 15 or
    /// fewer mean no show-more.
    /// </summary>
    private const int RowFetch = 16;
    /// <summary>
    /// Caps the full-list pages except suggestions, which request 60.
    /// </summary>
    private const int FullListMax = 500;

    /// <summary>Title shown at the top of the dashboard's full-list page.</summary>
    public static string ListTitle(string key) => key switch
    {
        "favorites" => "علاقه\u200Cمندی\u200Cها",
        "added" => "اضافه\u200Cشده\u200Cهای اخیر",
        "playnext" => "بعدی چه بازی کنم؟",
        "suggestions" => "برای شما",
        _ => "بازی\u200Cها",
    };

    /// <summary>The full (capped) list for one dashboard section, as game cards.</summary>
    public async Task<IReadOnlyList<DashboardGameCardViewModel>> LoadFullListAsync(
        string key, CancellationToken ct = default)
    {
        // Unknown keys give an empty list. ConfigureAwait(true) keeps card building on the
        // caller's context.
        return key switch
        {
            "favorites" => (await _dashboard.GetFavoritesAsync(FullListMax, ct).ConfigureAwait(true))
                .Select(g => Card(g, g.IsInstalled ? "نصب\u200Cشده" : "نصب نشده", websiteWhenNotInstalled: true)).ToList(),
            "added" => (await _dashboard.GetRecentlyAddedAsync(FullListMax, ct).ConfigureAwait(true))
                .Select(AddedCard).ToList(),
            "playnext" => (await _dashboard.GetPlayNextAsync(FullListMax, ct).ConfigureAwait(true))
                .Select(PlayNextCard).ToList(),
            // Deeper cut for the full page (home row stays 15).
            "suggestions" => (await _dashboard.GetRecommendationsAsync(60, ct).ConfigureAwait(true))
                .Select(SuggestionCard).ToList(),
            _ => [],
        };
    }

    private DashboardGameCardViewModel AddedCard(DashboardGame g)
    {
        // An installed or downloaded prefix followed by a relative time, or by nothing when
        // AddedAtUtc is missing.
        var installedAgo = (g.IsInstalled ? "نصب\u200Cشده " : "دانلودشده ")
            + (g.AddedAtUtc is { } at ? PersianFormat.Relative(at.ToLocalTime(), DateTime.Now) : string.Empty);
        return Card(g, installedAgo);
    }

    private DashboardGameCardViewModel PlayNextCard(DashboardGame g) =>
        Card(g, g.IsInstalled ? "نصب\u200Cشده، هنوز اجرا نشده" : "دانلودشده، هنوز نصب نشده");

    private DashboardGameCardViewModel SuggestionCard(DashboardGame g) =>
        Card(g, "مشاهده در سایت", websiteWhenNotInstalled: true);

    /// <summary>
    /// Navigates with the section key, which matches the keys handled by ListTitle and
    /// LoadFullListAsync.
    /// </summary>
    private void SetShowMore(DashboardSectionViewModel section, bool hasMore)
    {
        section.ShowMoreCommand = hasMore
            ? new RelayCommand(() => _navigation.NavigateToDashboardList(section.Key))
            : null;
    }

    // Favorites shows the first 15.
    private async Task<bool> LoadFavoritesAsync(DashboardSectionViewModel section, CancellationToken ct)
    {
        // Returns false on an empty list so the section shows its empty state.
        var favorites = await _dashboard.GetFavoritesAsync(RowFetch, ct).ConfigureAwait(false);
        if (favorites.Count == 0) return false;

        section.Content = new GameRowViewModel(favorites.Take(RowCount)
            .Select(g => Card(g, g.IsInstalled ? "نصب\u200Cشده" : "نصب نشده", websiteWhenNotInstalled: true)));
        SetShowMore(section, favorites.Count > RowCount);
        return true;
    }

    // Recently Added: installed or downloaded content, 15 shown.
    private async Task<bool> LoadAddedAsync(DashboardSectionViewModel section, CancellationToken ct)
    {
        var added = await _dashboard.GetRecentlyAddedAsync(RowFetch, ct).ConfigureAwait(false);
        if (added.Count == 0) return false;

        section.Content = new GameRowViewModel(added.Take(RowCount).Select(AddedCard));
        SetShowMore(section, added.Count > RowCount);
        return true;
    }

    // Play Next: games on this machine that haven't been launched yet.
    private async Task<bool> LoadPlayNextAsync(DashboardSectionViewModel section, CancellationToken ct)
    {
        var next = await _dashboard.GetPlayNextAsync(RowFetch, ct).ConfigureAwait(false);
        if (next.Count == 0) return false;

        section.Content = new GameRowViewModel(next.Take(RowCount).Select(PlayNextCard));
        SetShowMore(section, next.Count > RowCount);
        return true;
    }

    private async Task<bool> LoadSuggestionsAsync(DashboardSectionViewModel section, CancellationToken ct)
    {
        var suggestions = await _dashboard.GetRecommendationsAsync(RowFetch, ct).ConfigureAwait(false);
        if (suggestions.Count == 0) return false;

        section.Content = new GameRowViewModel(suggestions.Take(RowCount).Select(SuggestionCard));
        SetShowMore(section, suggestions.Count > RowCount);
        return true;
    }
}
