/*
 * Builds the launcher's dashboard as eight DashboardSectionViewModel sections. Each section gets a
 * loader that fills its Content and returns whether it found anything to show. RefreshAsync first
 * decides the first-run state from the library, then runs every section's refresh concurrently; it
 * is triggered by session, download and favorite messages and by translator feature changes. While
 * the screen is shown, a timer refreshes only the stats section. The activity section renders one
 * shared chart whose range and mode are persisted through IChartPreferences. The chart also keeps
 * the windows of its last plan so a later bucket click can query the games played in that window.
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

/// <summary>
/// The dashboard: an empty first run, otherwise an ordered list of sections; some of them hide
/// themselves when there is nothing in them.
///
/// "Continue" is the game you launched last. The rows are the longer lists. Each card carries its
/// own launch commands, so there is no selection bar and no shared play button.
/// </summary>
public sealed partial class DashboardViewModel : ObservableObject
{
    /// <summary>
    /// Size of the recent-launches row; the Continue section asks for only one game.
    /// </summary>
    private const int RecentCount = 5;
    /// <summary>
    /// Cap for the favorites, recently added and play-next rows; suggestions use their own limit of
    /// 8.
    /// </summary>
    private const int RowCount = 12;

    private readonly IDashboardService _dashboard;
    private readonly ILibraryService _library;
    private readonly IPlaySessionService _playSessions;
    private readonly IGameLaunchActions _launch;
    private readonly ITranslatorFeature _translatorFeature;
    private readonly INavigationService _navigation;
    /// <summary>
    /// Ticks refresh only the Stats section, and only between OnShown and OnHidden.
    /// </summary>
    private readonly DispatcherTimer _activeTimer;
    private readonly IChartPreferences _chartPreferences;

    /// <summary>
    /// Single-flight guard. A refresh requested while one is in flight is dropped, not queued;
    /// the refresh already running covers it.
    /// </summary>
    private int _refreshing;

    /// <summary>
    /// True only when the library read succeeds and returns zero games; a failed read sets it to
    /// false so errors do not look like a first run.
    /// </summary>
    [ObservableProperty]
    private bool _isNewUser;

    /// <summary>
    /// Set after the first complete RefreshAsync and never set back to false here.
    /// </summary>
    [ObservableProperty]
    private bool _hasLoadedOnce;

    /// <summary>
    /// One chart instance is reused as the Activity section's content across refreshes, so its
    /// commands are wired once in the constructor and its bindings stay attached.
    /// </summary>
    private readonly ActivityChartViewModel _chart = new();
    private ChartRange _chartRange = ChartRange.Week;
    /// <summary>
    /// From, To and Title of each bar in the last rendered plan, at the same index as the bar;
    /// SelectBucketAsync looks a clicked bucket up by that index.
    /// </summary>
    private List<(DateTime From, DateTime To, string Title)> _chartWindows = [];

    public DashboardViewModel(
        IDashboardService dashboard,
        ILibraryService library,
        IPlaySessionService playSessions,
        IGameLaunchActions launch,
        ITranslatorFeature translatorFeature,
        INavigationService navigation,
        AccountStatusViewModel account,
        IAppMessenger messenger,
        IChartPreferences chartPreferences)
    {
        _chartPreferences = chartPreferences;
        Account = account;
        _dashboard = dashboard;
        _library = library;
        _playSessions = playSessions;
        _launch = launch;
        _translatorFeature = translatorFeature;
        _navigation = navigation;
        // A missing or unrecognised saved range falls back to Week, and the saved mode falls back
        // to Time on the next line.
        _chartRange = Enum.TryParse(chartPreferences.Current.DashboardRange, out ChartRange range) ? range : ChartRange.Week;
        _chart.Mode = Enum.TryParse(chartPreferences.Current.Mode, out ChartMode mode) ? mode : ChartMode.Time;
        // Every change of the chart's mode is written back to preferences; the save is started,
        // not awaited.
        _chart.PropertyChanged += (_, e) =>
        {
            if (e.PropertyName == nameof(ActivityChartViewModel.Mode))
            {
                _ = _chartPreferences.SaveAsync(_chartPreferences.Current with { Mode = _chart.Mode.ToString() });
            }
        };
        // The command parameter is a range name; a value that does not parse selects Week.
        _chart.SelectRange = new AsyncRelayCommand<string?>(range =>
            SelectChartRangeAsync(Enum.TryParse<ChartRange>(range, out var picked) ? picked : ChartRange.Week));
        _chart.SelectBucket = new AsyncRelayCommand<object?>(SelectBucketAsync);

        // Continue, Activity, PlayNext and Suggestions pass hideWhenEmpty, so a loader returning
        // false hides them; the other sections keep their empty title and description instead.
        Continue = Section(
            "continue",
            "ادامه\u200Cی بازی",
            emptyTitle: "هنوز بازی\u200Cای اجرا نکرده\u200Cاید",
            emptyDescription: "بعد از اولین اجرا، آخرین بازی شما اینجا برای ادامه می\u200Cآید.",
            icon: SymbolRegular.Games24,
            (section, ct) => LoadContinueAsync(section, ct),
            hideWhenEmpty: true);
        Recent = Section(
            "recent",
            "اجراهای اخیر",
            emptyTitle: "هنوز بازی\u200Cای اجرا نکرده\u200Cاید",
            emptyDescription: "بازی\u200Cهایی که از لانچر اجرا کنید اینجا برای دسترسی سریع می\u200Cآیند.",
            icon: SymbolRegular.Games24,
            (section, ct) => LoadRecentAsync(section, ct));
        Stats = Section(
            "stats",
            "در یک نگاه",
            emptyTitle: "اطلاعاتی نیست",
            emptyDescription: "تعداد بازی\u200Cها، زمان بازی و حجم اینجا نمایش داده می\u200Cشود.",
            icon: SymbolRegular.Info24,
            (section, ct) => LoadStatsAsync(section, ct));
        Activity = Section(
            "activity",
            string.Empty,
            emptyTitle: "هنوز زمانی ثبت نشده",
            emptyDescription: "پس از چند بار بازی\u200Cکردن، نمودار فعالیت شما اینجا نمایش داده می\u200Cشود.",
            icon: SymbolRegular.Info24,
            (section, ct) => LoadActivityAsync(section, ct),
            hideWhenEmpty: true);
        Favorites = Section(
            "favorites",
            "علاقه\u200Cمندی\u200Cها",
            emptyTitle: "فهرست علاقه\u200Cمندی\u200Cها خالی است",
            emptyDescription: "بازی\u200Cهایی که در سایت علامت می\u200Cزنید اینجا برای دسترسی سریع دیده می\u200Cشوند.",
            icon: SymbolRegular.Heart24,
            (section, ct) => LoadFavoritesAsync(section, ct));
        Added = Section(
            "added",
            "اضافه\u200Cشده\u200Cهای اخیر",
            emptyTitle: "هنوز بازی\u200Cای نصب یا دانلود نشده",
            emptyDescription: "آخرین بازی\u200Cهای نصب یا دانلودشده اینجا می\u200Cآیند.",
            icon: SymbolRegular.ArrowDownload24,
            (section, ct) => LoadAddedAsync(section, ct));
        PlayNext = Section(
            "playnext",
            "بعدی چه بازی کنم؟",
            emptyTitle: "همه\u200Cی بازی\u200Cهای شما حداقل یک\u200Cبار اجرا شده\u200Cاند",
            emptyDescription: "بازی\u200Cهایی که روی این رایانه دارید و هنوز اجرا نکرده\u200Cاید اینجا می\u200Cآیند.",
            icon: SymbolRegular.Games24,
            (section, ct) => LoadPlayNextAsync(section, ct),
            hideWhenEmpty: true);
        Suggestions = Section(
            "suggestions",
            "برای شما",
            emptyTitle: "پیشنهادی نیست",
            emptyDescription: "بر اساس پلتفرم و ویژگی بازی\u200Cهای شما از فهرست ذخیره\u200Cشده پیشنهاد می\u200Cشود.",
            icon: SymbolRegular.Games24,
            (section, ct) => LoadSuggestionsAsync(section, ct),
            hideWhenEmpty: true);

        // This list, not the declaration order above, sets the order of Sections, with Activity
        // first; loading order does not depend on it, because RefreshAsync refreshes all sections
        // at once.
        Sections = [Activity, Continue, Recent, Stats, Favorites, Added, PlayNext, Suggestions];

        // A session that ends while the dashboard is on screen must re-render it now — not when
        // the user navigates away and back.
        messenger.Subscribe<PlaySessionChangedMessage>(this, _ => _ = RefreshAsync());
        // Each message refreshes the whole dashboard; triggers that arrive during a running
        // refresh are dropped by the single-flight guard.
        messenger.Subscribe<DownloadCompletedMessage>(this, _ => _ = RefreshAsync());
        // Favoriting a game on the website should show up without a restart.
        messenger.Subscribe<FavoriteChangedMessage>(this, _ => _ = RefreshAsync());

        // Translated launch controls follow the translator feature; refresh the cards when it
        // changes.
        _translatorFeature.Changed += (_, _) =>
            Application.Current?.Dispatcher.InvokeAsync(RefreshAsync);

        // Every 3 seconds while shown; this reload of Stats bypasses the _refreshing guard, so it
        // can overlap a full refresh.
        _activeTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(3) };
        _activeTimer.Tick += async (_, _) => await Stats.RefreshAsync();
    }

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
    /// Start and stop refreshing the stats section every few seconds while this screen is on
    /// screen.
    /// </summary>
    public void OnShown() => _activeTimer.Start();

    /// <summary>
    /// A hidden dashboard does no polling; OnShown restarts the same timer.
    /// </summary>
    public void OnHidden() => _activeTimer.Stop();

    /// <summary>
    /// Re-reads every section and decides whether the first-run state is shown.
    /// </summary>
    public async Task RefreshAsync()
    {
        // Exchange stores 1 and returns the previous value: the first caller sees 0 and proceeds,
        // and a second caller during that run sees 1 and returns at once.
        if (Interlocked.Exchange(ref _refreshing, 1) == 1)
        {
            return;
        }

        try
        {
            try
            {
                // ConfigureAwait(true) resumes on the calling (UI) thread, so the observable
                // properties below are set there.
                var library = await _library
                    .GetLibraryAsync()
                    .ConfigureAwait(true);

                // The first-run check is separate from the sections, so an empty library still
                // lets every section load and show its own empty state.
                IsNewUser = library.Count == 0;
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                // Any failure other than cancellation is treated as "not a new user"; cancellation
                // propagates, and the finally block still clears the guard.
                IsNewUser = false;
            }

            // Waits for every section before marking the dashboard as loaded; a section failure
            // surfaces here and skips HasLoadedOnce.
            await Task.WhenAll(Sections.Select(s => s.RefreshAsync())).ConfigureAwait(true);
            HasLoadedOnce = true;
        }
        finally
        {
            // Runs on success, failure and cancellation, so one failed refresh cannot block all
            // later ones.
            Interlocked.Exchange(ref _refreshing, 0);
        }
    }

    [RelayCommand]
    private void OpenHome() => _navigation.NavigateToHome();

    [RelayCommand]
    private void OpenMyGames() => _navigation.NavigateToInstalledGames();

    private static DashboardSectionViewModel Section(
        string key,
        string title,
        string emptyTitle,
        string emptyDescription,
        SymbolRegular icon,
        Func<DashboardSectionViewModel, CancellationToken, Task<bool>> load,
        bool hideWhenEmpty = false)
    {
        // The loader closure captures self before it is assigned; it runs only when the section
        // later invokes it, by which time self holds the constructed section.
        DashboardSectionViewModel? self = null;
        self = new DashboardSectionViewModel(
            key,
            title,
            emptyTitle,
            emptyDescription,
            icon,
            ct => load(self!, ct),
            hideWhenEmpty);
        return self;
    }

    private AsyncRelayCommand PlayCommand(DashboardGame game) =>
        new(() => _launch.PlayAsync(game.ContentId, game.Title));

    /// <summary>
    /// Offered only when the game has a translation profile and the feature is enabled at build
    /// time; a later toggle needs a rebuild, which the Changed subscription provides.
    /// </summary>
    private AsyncRelayCommand? PlayTranslatedCommand(DashboardGame game) =>
        !game.HasTranslationProfile || !_translatorFeature.IsEnabled
            ? null
            : new AsyncRelayCommand(() => _launch.PlayTranslatedAsync(game.ContentId, game.Title));

    private RelayCommand OpenOnWebsiteCommand(DashboardGame game) =>
        new(() => _navigation.NavigateToWebPath($"/content/{game.ContentId}"));

    /// <summary>
    /// Builds a card with the launch, translated launch and details commands the game allows.
    /// </summary>
    private DashboardGameCardViewModel Card(
        DashboardGame game,
        string subtitle,
        bool websiteWhenNotInstalled = false)
    {
        // An installed game launches; an uninstalled one opens its website page only when the
        // caller asks for that, and otherwise the card has no launch command.
        ICommand? launch = game.IsInstalled
            ? PlayCommand(game)
            : websiteWhenNotInstalled ? OpenOnWebsiteCommand(game) : null;

        // Details exist only for games with a local footprint: installed, added on some date, or
        // with any recorded playtime.
        RelayCommand? details = game.IsInstalled || game.AddedAtUtc.HasValue || game.TotalPlayed > TimeSpan.Zero
            ? new RelayCommand(() => _navigation.NavigateToGameDetails(game.ContentId))
            : null;

        return new DashboardGameCardViewModel(
            game,
            subtitle,
            launch,
            PlayTranslatedCommand(game),
            details,
            id => _dashboard.GetGenresAsync(id));
    }

    /// <summary>
    /// A running game takes priority over its last-played time; with no timestamp the card shows
    /// the not-yet-played text.
    /// </summary>
    private static string LastPlayedLine(DashboardGame game) =>
        game.IsRunning
            ? "در حال اجرا"
            : game.LastPlayedUtc is { } when
                ? PersianFormat.Relative(when.ToLocalTime(), DateTime.Now)
                : "هنوز اجرا نشده";

    /// <summary>
    /// Loaders resume off the UI thread because of ConfigureAwait(false); this runs the action
    /// inline when already on the UI thread or when there is no application dispatcher, and
    /// otherwise queues it and returns that operation's task.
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

    private async Task<bool> LoadContinueAsync(DashboardSectionViewModel section, CancellationToken ct)
    {
        var recent = await _dashboard
            .GetRecentlyPlayedAsync(1, ct)
            .ConfigureAwait(false);
        // Returning false with hideWhenEmpty removes the section when nothing has been launched
        // yet.
        if (recent.Count == 0)
        {
            return false;
        }

        var game = recent[0];
        // Less than a full minute counts as not yet recorded, rather than formatting a tiny
        // duration.
        var totalPlayed = game.TotalPlayed.TotalMinutes >= 1
            ? "مدت کل بازی: " + PersianFormat.Duration(game.TotalPlayed)
            : "مدت کل بازی: هنوز ثبت نشده";

        // LastPlayedLine is used twice, as the card subtitle and as the labelled last-launch line.
        section.Content = new ContinuePlayingViewModel(
            Card(game, LastPlayedLine(game)),
            "آخرین اجرا: " + LastPlayedLine(game),
            totalPlayed);
        return true;
    }

    private async Task<bool> LoadRecentAsync(DashboardSectionViewModel section, CancellationToken ct)
    {
        var recent = await _dashboard
            .GetRecentlyPlayedAsync(RecentCount, ct)
            .ConfigureAwait(false);

        if (recent.Count == 0)
        {
            return false;
        }

        section.Content = new GameRowViewModel(
            recent.Select(game => Card(game, LastPlayedLine(game))));
        return true;
    }

    private async Task<bool> LoadStatsAsync(DashboardSectionViewModel section, CancellationToken ct)
    {
        var stats = await _dashboard.GetStatsAsync(ct).ConfigureAwait(false);
        // Stats always returns true, so this section never shows its empty state; total play time
        // under one minute is shown as a dash.
        section.Content = new StatsRowViewModel(
        [
            new StatCardViewModel(
                "بازی نصب\u200Cشده",
                PersianFormat.Number(stats.InstalledCount),
                "روی این رایانه",
                SymbolRegular.Games24),
            new StatCardViewModel(
                "زمان بازی",
                stats.TotalPlayed.TotalMinutes >= 1 ? PersianFormat.Duration(stats.TotalPlayed) : "—",
                "از اجراهای لانچر",
                SymbolRegular.Clock24),
            new StatCardViewModel(
                "حجم فایل\u200Cها",
                PersianFormat.Bytes(stats.UsedBytes),
                "دانلودشده توسط لانچر",
                SymbolRegular.HardDrive24),
            new StatCardViewModel(
                "دانلود فعال",
                PersianFormat.Number(stats.ActiveDownloads),
                stats.ActiveDownloads == 0 ? "چیزی در حال دانلود نیست" : "در حال دانلود",
                SymbolRegular.ArrowDownload24),
            new StatCardViewModel(
                "تعداد دانلود",
                PersianFormat.Number(stats.DownloadCount),
                "از ابتدا تا امروز",
                SymbolRegular.ArrowDownload24),
            new StatCardViewModel(
                "بازی اجراشده",
                PersianFormat.Number(stats.PlayedGameCount),
                "حداقل یک\u200Cبار اجرا شده",
                SymbolRegular.CheckmarkCircle24)
        ]);
        return true;
    }

    private void OpenDownloads() => _navigation.NavigateToDownloads();

    private async Task SelectChartRangeAsync(ChartRange range)
    {
        // Picking the current range again does nothing, avoiding a redundant save and chart
        // reload.
        if (_chartRange == range)
        {
            return;
        }

        _chartRange = range;
        // The preference save is not awaited; only the Activity section is reloaded, not the whole
        // dashboard.
        _ = _chartPreferences.SaveAsync(_chartPreferences.Current with { DashboardRange = range.ToString() });
        await Activity.RefreshAsync().ConfigureAwait(true);
    }

    private async Task<bool> LoadActivityAsync(DashboardSectionViewModel section, CancellationToken ct)
    {
        // With no recorded playtime at all, the section is hidden instead of drawing a chart of
        // zeros.
        var any = await _playSessions.GetTotalAsync(ct).ConfigureAwait(false);
        if (any == TimeSpan.Zero)
        {
            return false;
        }

        // Copied once so every query and label in this load uses the same range, even if a range
        // pick changes _chartRange mid-load.
        var range = _chartRange;
        var now = DateTime.Now;
        var plan = ActivityChartPlan.WindowsFor(range, now);

        // The returned seconds line up with plan by index, which the bar construction below relies
        // on.
        var seconds = await _playSessions
            .GetWindowSecondsAsync([.. plan.Select(w => (w.From, w.To))], ct: ct)
            .ConfigureAwait(false);

        // The summary covers the calendar days from the first window's start date through today.
        var summary = await _playSessions
            .GetRangeSummaryAsync(DateOnly.FromDateTime(plan[0].From), DateOnly.FromDateTime(now), ct: ct)
            .ConfigureAwait(false);

        // Inclusive day count, at least 1; if the first window starts 6 days ago, span is 6 + 1 =
        // 7, and the comparison period is the 7 days ending the day before that start.
        var span = Math.Max(1, DateOnly.FromDateTime(now).DayNumber - DateOnly.FromDateTime(plan[0].From).DayNumber + 1);
        var before = await _playSessions
            .GetRangeSummaryAsync(DateOnly.FromDateTime(plan[0].From).AddDays(-span), DateOnly.FromDateTime(plan[0].From).AddDays(-1), ct: ct)
            .ConfigureAwait(false);

        var most = await _dashboard
            .GetMostPlayedAsync(6, ct)
            .ConfigureAwait(false);
        // Bar fractions are relative to the most played game, so it gets 1.0; the zero check
        // avoids dividing by zero when nothing has time.
        var maxTop = most.Count == 0 ? 0 : most.Max(game => game.TotalPlayed.TotalSeconds);
        var topItems = most.Select((game, i) =>
                new MostPlayedItemViewModel(
                    Card(game, PersianFormat.Duration(game.TotalPlayed)),
                    maxTop > 0 ? game.TotalPlayed.TotalSeconds / maxTop : 0,
                    PersianFormat.Duration(game.TotalPlayed),
                    i + 1))
            .ToList();

        // A bucket under 60 seconds gets the no-play tooltip text instead of a duration.
        var bars = plan.Select((w, i) =>
            new ChartBarItem(w.Label, seconds[i], ActivityChartPlan.ValueText(seconds[i]),
                w.Title + ": " + (seconds[i] >= 60 ? PersianFormat.DurationSeconds(seconds[i]) : "بدون بازی"),
                i)).ToList();

        // The average below divides the period total by this day count; with 14,000 seconds over 7
        // days it shows 2,000 seconds per day.
        var spanDays = span;
        // All chart writes happen on the UI thread, and the selection is reset because old bucket
        // indexes refer to the previous plan.
        await OnUiAsync(() =>
        {
            _chartWindows = [.. plan.Select(w => (w.From, w.To, w.Title))];
            _chart.Bars = bars;
            _chart.TopGames = topItems;
            _chart.Range = range;
            _chart.SelectedKey = null;
            _chart.SelectedGames = [];
            _chart.SelectedTitle = string.Empty;
            _chart.TotalText = summary.TotalSeconds >= 60
                ? "مجموع: " + PersianFormat.DurationSeconds(summary.TotalSeconds)
                : "مجموع: بدون بازی در این بازه";
            // The Day range has a one-day span, so no daily average is shown for it.
            _chart.AverageText = range == ChartRange.Day ? string.Empty
                : "میانگین روزانه: " + PersianFormat.DurationSeconds(summary.TotalSeconds / spanDays);
            _chart.CompareText = ActivityChartPlan.CompareText(summary.TotalSeconds, before.TotalSeconds);
            _chart.SessionsText = "تعداد اجرا: " + PersianFormat.Number(summary.SessionCount);
            _chart.LongestText = summary.LongestSessionSeconds > 0
                ? "طولانی\u200Cترین اجرا: " + PersianFormat.DurationSeconds(summary.LongestSessionSeconds)
                : string.Empty;
        }).ConfigureAwait(false);

        // The same chart instance becomes the content on every successful load.
        section.Content = _chart;
        return true;
    }

    /// <summary>
    /// Drilling into a bucket reads the games played in that window. An unplayed bucket says so,
    /// and selecting the open bucket again closes it.
    /// </summary>
    private async Task SelectBucketAsync(object? key)
    {
        // Only an int index inside the last rendered plan is accepted; anything else is ignored.
        if (key is not int index || index < 0 || index >= _chartWindows.Count)
        {
            return;
        }

        // Clicking the open bucket again closes it through the chart's own clear command.
        if (_chart.SelectedKey is int current && current == index)
        {
            _chart.ClearSelection.Execute(null);
            return;
        }

        var window = _chartWindows[index];
        // The selection and title are set before the query, so the panel switches at once and the
        // previous bucket's games are cleared.
        _chart.SelectedKey = index;
        _chart.SelectedGames = [];
        _chart.SelectedTitle = window.Title;

        // ConfigureAwait(true) resumes on the UI thread, since the code below writes chart
        // properties directly without OnUiAsync.
        var played = await _dashboard
            .GetPlayedInWindowAsync(window.From, window.To)
            .ConfigureAwait(true);

        // Stale-result check: if the user picks bucket 2 and then bucket 4 before bucket 2's query
        // returns, bucket 2's results are discarded.
        if (_chart.SelectedKey is not int selected || selected != index)
        {
            return;
        }

        var max = played.Count == 0 ? 0 : played.Max(g => g.TotalPlayed.TotalSeconds);
        // The bucket's total is the sum of each game's seconds within the window, shown beside the
        // window title.
        var total = TimeSpan.FromSeconds(played.Sum(g => g.TotalPlayed.TotalSeconds));
        _chart.SelectedTitle = played.Count == 0
            ? window.Title + " · بازی\u200Cای اجرا نشده"
            : window.Title + " · " + PersianFormat.Duration(total);
        // Ranks start at 1 in the order the query returned, and bar fractions are relative to this
        // bucket's top game.
        _chart.SelectedGames = played
            .Select((g, i) => new MostPlayedItemViewModel(
                Card(g, PersianFormat.Duration(g.TotalPlayed)),
                max > 0 ? g.TotalPlayed.TotalSeconds / max : 0,
                PersianFormat.Duration(g.TotalPlayed),
                i + 1))
            .ToList();
    }

    private async Task<bool> LoadFavoritesAsync(DashboardSectionViewModel section, CancellationToken ct)
    {
        var games = await _dashboard
            .GetFavoritesAsync(RowCount, ct)
            .ConfigureAwait(false);

        if (games.Count == 0)
        {
            return false;
        }

        // Favorites may not be on this computer; such cards open the website page in place of
        // launching.
        section.Content = new GameRowViewModel(
            games.Select(game => Card(
                game,
                game.IsInstalled ? "نصب\u200Cشده" : "نصب نشده",
                websiteWhenNotInstalled: true)));
        return true;
    }

    private async Task<bool> LoadAddedAsync(DashboardSectionViewModel section, CancellationToken ct)
    {
        var games = await _dashboard
            .GetRecentlyAddedAsync(RowCount, ct)
            .ConfigureAwait(false);

        if (games.Count == 0)
        {
            return false;
        }

        section.Content = new GameRowViewModel(
            games.Select(game => Card(
                game,
                (game.IsInstalled ? "نصب\u200Cشده " : "دانلودشده ")
                + (game.AddedAtUtc is { } when
                    ? PersianFormat.Relative(when.ToLocalTime(), DateTime.Now)
                    : string.Empty))));
        return true;
    }

    private async Task<bool> LoadPlayNextAsync(DashboardSectionViewModel section, CancellationToken ct)
    {
        var games = await _dashboard
            .GetPlayNextAsync(RowCount, ct)
            .ConfigureAwait(false);

        if (games.Count == 0)
        {
            return false;
        }

        // Play-next games have never been launched; the subtitle tells installed games apart from
        // downloaded ones that still need installing.
        section.Content = new GameRowViewModel(
            games.Select(game => Card(
                game,
                game.IsInstalled ? "نصب\u200Cشده، هنوز اجرا نشده" : "دانلودشده، هنوز نصب نشده")));
        return true;
    }

    private async Task<bool> LoadSuggestionsAsync(DashboardSectionViewModel section, CancellationToken ct)
    {
        // Capped at 8 suggestions; uninstalled ones get the website command as their launch
        // action.
        var games = await _dashboard
            .GetRecommendationsAsync(8, ct)
            .ConfigureAwait(false);

        if (games.Count == 0)
        {
            return false;
        }

        section.Content = new GameRowViewModel(
            games.Select(game => Card(game, "مشاهده در سایت", websiteWhenNotInstalled: true)));
        return true;
    }
}
