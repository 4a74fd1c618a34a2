/*
 * Backs the detail screen for one game, reading local data and filling bindable properties from
 * it. LoadAsync fetches the local details, and Apply and ApplyEditorial copy them into observable
 * properties. It then starts a 1.5-second timer whose ticks call RefreshDownloadAsync, and
 * launches background loads for similar games, hardware, updates, activity and missing editorial;
 * each one checks _contentId before writing, so a result for a game no longer shown is dropped.
 * RefreshDownloadAsync chooses both the primary button's look and a PrimaryMode, and
 * PrimaryActionAsync acts on that mode. Messenger subscriptions reload the page when a play
 * session or favorite change names the shown game.
 */
using System.Collections.ObjectModel;
using System.Globalization;
using System.Windows.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using GalteNo.AppServices;
using GalteNo.AppServices.Messages;
using GalteNo.Common.Formatting;
using GalteNo.Domain.Library;
using GalteNo.Domain.Playtime;
using GalteNo.UI.Services;
using Wpf.Ui.Controls;

namespace GalteNo.UI.ViewModels;

/// <summary>The game screen: editorial head (site data, cached), playtime, files, and actions.</summary>
public sealed partial class MyGameDetailViewModel : ObservableObject
{
    private readonly IMyGameDetailsService _details;
    private readonly IGameLaunchActions _launch;
    private readonly ITranslatorFeature _translatorFeature;
    private readonly IGameManagementActions _management;
    private readonly INavigationService _navigation;
    private readonly IFavoritesService _favorites;
    private readonly IAppMessenger _messenger;
    private readonly ITranslationSettingsService _translation;
    private readonly IDownloadManagerService _downloads;
    private readonly IGameWebStateService _gameState;
    private readonly IMyGamesStateService _collections;
    private readonly GalteNo.Api.IPublicAccountApiClient _site;
    private readonly GalteNo.Storage.IContentDetailCacheRepository _detailCache;
    private readonly HardwareComparisonFactory _hardwareFactory;
    /// <summary>
    /// Created in the constructor, started by LoadAsync and stopped only by StopPolling, so the
    /// view has to call StopPolling when it leaves or ticks keep polling downloads.
    /// </summary>
    private readonly DispatcherTimer _pollTimer;
    /// <summary>
    /// Copied from the details in Apply; RefreshDownloadAsync reads it to tell installing and
    /// ready-to-install states apart.
    /// </summary>
    private GameBadge _badge;
    /// <summary>
    /// The id of the game being shown, where 0 means nothing is loaded yet. Every background load
    /// compares its own id against this field before writing, so results for a game left behind are
    /// discarded.
    /// </summary>
    private int _contentId;
    private readonly MyGamesViewModel _library;
    /// <summary>
    /// Set in Apply from the details' download folder and passed on unchanged to the open-folder
    /// action.
    /// </summary>
    private string? _folder = string.Empty;

    [ObservableProperty, NotifyPropertyChangedFor(nameof(HasMenuCard))]
    private MyGameCardViewModel? _menuCard;

    /// <summary>
    /// Raised through the attribute on MenuCard, so it refreshes whenever ToggleMoreAsync assigns a
    /// card.
    /// </summary>
    public bool HasMenuCard => MenuCard != null;

    [ObservableProperty]
    private bool _isLoading = true;

    [ObservableProperty] private bool _notFound;

    /// <summary>
    /// Title feeds HeroTitle and HeroSubtitle, so a change to it has to notify both of them too.
    /// </summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(HeroTitle)), NotifyPropertyChangedFor(nameof(HeroSubtitle))]
    private string _title = string.Empty;
    [ObservableProperty] private string? _coverUrl;
    [ObservableProperty] private string _badgeText = string.Empty;
    [ObservableProperty] private bool _isInstalled;

    [ObservableProperty] private bool _isRunning;

    [ObservableProperty, NotifyPropertyChangedFor(nameof(FavoriteMenuText))]
    private bool _isFavorite;

    [ObservableProperty] private bool _hasFolder;

    [ObservableProperty, NotifyPropertyChangedFor(nameof(HasEnglishTitle)), NotifyPropertyChangedFor(nameof(HeroTitle)),
     NotifyPropertyChangedFor(nameof(HeroSubtitle)), NotifyPropertyChangedFor(nameof(HasHeroSubtitle))]
    private string _englishTitle = string.Empty;

    /// <summary>The hero title is the English one when the site has one; the local title then goes a level down.</summary>
    public bool HasEnglishTitle => EnglishTitle.Length > 0;
    /// <summary>
    /// With EnglishTitle "Foo" and Title "Bar", the hero shows "Foo" with "Bar" beneath it; with an
    /// empty EnglishTitle it shows "Bar" and the subtitle is empty.
    /// </summary>
    public string HeroTitle => HasEnglishTitle ? EnglishTitle : Title;
    public string HeroSubtitle => HasEnglishTitle ? Title : string.Empty;
    public bool HasHeroSubtitle => HasEnglishTitle;

    /// <summary>
    /// A dash is the placeholder shown until Apply replaces it; Apply also falls back to the dash
    /// wherever a value is missing.
    /// </summary>
    [ObservableProperty] private string _installPath = "—";
    [ObservableProperty] private string _sizeText = "—";
    [ObservableProperty] private string _installedAtText = "—";
    [ObservableProperty] private string _versionText = "—";
    [ObservableProperty] private string _totalPlayedText = "هنوز اجرا نشده";
    [ObservableProperty] private string _sessionCountText = "—";
    [ObservableProperty] private string _lastPlayedText = "—";
    [ObservableProperty] private string _translationText = "—";
    [ObservableProperty] private bool _hasTranslationProfile;

    [ObservableProperty, NotifyPropertyChangedFor(nameof(HasGenres))]
    private IReadOnlyList<string> _genres = Array.Empty<string>();
    [ObservableProperty, NotifyPropertyChangedFor(nameof(HasYear))]
    private string _yearText = string.Empty;
    [ObservableProperty, NotifyPropertyChangedFor(nameof(HasAgeRating))]
    private string _ageRatingText = string.Empty;
    [ObservableProperty, NotifyPropertyChangedFor(nameof(HasSynopsis)), NotifyPropertyChangedFor(nameof(CanExpandSynopsis))]
    private string _synopsis = string.Empty;
    [ObservableProperty] private bool _isSynopsisExpanded;
    [ObservableProperty, NotifyPropertyChangedFor(nameof(HasGallery))]
    private IReadOnlyList<string> _gallery = Array.Empty<string>();
    [ObservableProperty] private bool _isMoreOpen;

    /// <summary>
    /// Unlike the editorial properties above, these carry no NotifyPropertyChangedFor, so
    /// ApplyEditorial raises their Has* properties and both pill rows by hand after setting them.
    /// </summary>
    [ObservableProperty] private IReadOnlyList<string> _platforms = Array.Empty<string>();
    [ObservableProperty] private IReadOnlyList<string> _developers = Array.Empty<string>();
    [ObservableProperty] private IReadOnlyList<string> _publishers = Array.Empty<string>();
    [ObservableProperty] private IReadOnlyList<string> _countries = Array.Empty<string>();
    [ObservableProperty] private IReadOnlyList<string> _featureTags = Array.Empty<string>();
    [ObservableProperty] private string _siteVersionText = string.Empty;

    public bool HasVersion => SiteVersionText.Length > 0;
    public bool HasPlatforms => Platforms.Count > 0;
    public bool HasCountries => Countries.Count > 0;
    public bool HasFeatureTags => FeatureTags.Count > 0;
    public bool HasCompanies => Developers.Count > 0 || Publishers.Count > 0;
    public bool HasDevelopers => Developers.Count > 0;
    public bool HasPublishers => Publishers.Count > 0;

    /// <summary>Row one of the information pills: platform, genres, age rating — the marketplace's
    /// tags line, linked like the cards'.</summary>
    public IReadOnlyList<PillViewModel> PillsRowOne
    {
        get
        {
            // A new list is built on every read, in this order: platforms, then genres, then the
            // age rating. Each pill's link has the form "kind|value", which OpenTerm later splits.
            var pills = new List<PillViewModel>();
            pills.AddRange(Platforms.Select(p => new PillViewModel(p, $"platform|{p}")));
            pills.AddRange(Genres.Select(g => new PillViewModel(g, $"genre|{g}")));
            // The age rating pill gets a null link, so IsLink is false and it is shown as plain
            // text.
            pills.AddRange(HasAgeRating ? [new PillViewModel(AgeRatingText, null)] : []);
            return pills;
        }
    }

    /// <summary>Row two: release year, countries — linked by the year picker and country.</summary>
    public IReadOnlyList<PillViewModel> PillsRowTwo
    {
        get
        {
            var pills = new List<PillViewModel>();
            // The year's link uses YearRaw rather than the displayed YearText, so the link value
            // keeps Latin digits.
            pills.AddRange(HasYear
                ? new[] { new PillViewModel(YearText, $"release-year|{YearRaw}") }
                : Array.Empty<PillViewModel>());
            // The displayed text gets a prefix, while the link carries the bare country name.
            pills.AddRange(Countries.Select(c => new PillViewModel($"کشور: {c}", $"country|{c}")));
            return pills;
        }
    }

    /// <summary>An information pill — its link reopens the same term's results page.</summary>
    public sealed record PillViewModel(string Text, string? Link)
    {
        /// <summary>
        /// Views bind here to decide whether a pill is clickable.
        /// </summary>
        public bool IsLink => Link != null;
    }

    /// <summary>The Latin-digit year the term list and its picker use.</summary>
    private string YearRaw => GalteNo.Common.Formatting.PersianFormat.Digits(YearText) is { Length: > 0 }
        ? ToLatinDigits(YearText)
        : YearText;

    /// <summary>
    /// Maps each character from U+06F0 to U+06F9 onto '0' to '9' by its offset: '۵' minus '۰' is 5,
    /// which gives '5'. Any other character passes through unchanged.
    /// </summary>
    private static string ToLatinDigits(string text) => new(text.Select(c => c is >= '۰' and <= '۹' ? (char)('0' + (c - '۰')) : c).ToArray());


    /// <summary>The gallery strip is one 16:9 shot tall.</summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(GalleryItemHeight))]
    private double _galleryItemWidth = 420;
    /// <summary>
    /// A width of 420 gives a height of 420 × 9 / 16 = 236.25.
    /// </summary>
    public double GalleryItemHeight => GalleryItemWidth * 9.0 / 16.0;

    /// <summary>Every collection of the account, each a checkbox in the more menu.</summary>
    public ObservableCollection<CollectionPickViewModel> CollectionOptions { get; } = new();
    /// <summary>
    /// Set by FillCollectionOptionsAsync after it rebuilds CollectionOptions, because the
    /// collection itself raises no property change.
    /// </summary>
    [ObservableProperty] private bool _hasCollectionOptions;

    public string FavoriteMenuText => IsFavorite ? "برداشتن از علاقه‌مندی‌ها" : "افزودن به علاقه‌مندی‌ها";
    public bool HasGallery => Gallery.Count > 0;
    public bool HasGenres => Genres.Count > 0;
    public bool HasYear => YearText.Length > 0;
    public bool HasAgeRating => AgeRatingText.Length > 0;
    public bool HasSynopsis => Synopsis.Length > 0;
    /// <summary>
    /// Only a synopsis longer than 260 characters offers the expand toggle.
    /// </summary>
    public bool CanExpandSynopsis => Synopsis.Length > 260;
    public GameActivityViewModel Activity { get; }
    [ObservableProperty] private string _lastPlayedRelative = "—";
    [ObservableProperty] private string _lastPlayedDate = string.Empty;
    [ObservableProperty] private string _installFolderName = "—";

    public ObservableCollection<SimilarGameViewModel> SimilarGames { get; } = new();
    [ObservableProperty] private bool _hasSimilarGames;
    public ObservableCollection<SessionLineViewModel> Sessions { get; } = new();
    /// <summary>
    /// Changes to the Sessions collection do not raise this property, so Apply raises it by hand
    /// after refilling Sessions.
    /// </summary>
    public bool HasSessions => Sessions.Count > 0;

    /// <summary>A game launched outside the site (by URL or by file) — the website has no page for
    /// it, so the site link is withdrawn.</summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(ShowOnWebsite))]
    private bool _isExternal;
    /// <summary>
    /// Bound to the "on website" entry, which is hidden for external games.
    /// </summary>
    public bool ShowOnWebsite => !IsExternal;

    [ObservableProperty] private bool _hasUpdate;
    [ObservableProperty] private string _updateText = string.Empty;

    [ObservableProperty] private HardwareComparisonViewModel? _hardware;
    /// <summary>
    /// False when Hardware is null or has no comparison; OnHardwareChanged raises it whenever
    /// Hardware is set.
    /// </summary>
    public bool HasHardware => Hardware is { HasAnyComparison: true };

    [ObservableProperty] private string _primaryText = "اجرای بازی";
    [ObservableProperty] private SymbolRegular _primaryIcon = SymbolRegular.Play24;
    [ObservableProperty] private bool _primaryEnabled;
    [ObservableProperty] private bool _showProgress;
    [ObservableProperty] private double _progressPercent;
    [ObservableProperty] private string _progressText = string.Empty;
    [ObservableProperty] private bool _isBusyInstalling;
    /// <summary>
    /// Launching needs an installed game that is not already running. Both PlayAsync and
    /// PlayTranslatedAsync check this before calling the launcher.
    /// </summary>
    public bool CanPlay => IsInstalled && !IsRunning;

    /// <summary>
    /// This toolkit-generated hook runs after IsInstalled changes and re-raises each computed
    /// property that reads IsInstalled.
    /// </summary>
    partial void OnIsInstalledChanged(bool value)
    {
        OnPropertyChanged(nameof(CanPlay));
        OnPropertyChanged(nameof(ShowPlayTranslated));
        OnPropertyChanged(nameof(ShowTranslatorSettings));
    }

    partial void OnIsRunningChanged(bool value) => OnPropertyChanged(nameof(CanPlay));

    partial void OnHardwareChanged(HardwareComparisonViewModel? value) => OnPropertyChanged(nameof(HasHardware));

    public MyGameDetailViewModel(IMyGameDetailsService details, IGameLaunchActions launch, ITranslatorFeature translatorFeature, IGameManagementActions management,
        INavigationService navigation, IFavoritesService favorites, IAppMessenger messenger,
        ITranslationSettingsService translation, GameActivityViewModel activity,
        IDownloadManagerService downloads, IGameWebStateService gameState, IMyGamesStateService collections,
        GalteNo.Api.IPublicAccountApiClient site, GalteNo.Storage.IContentDetailCacheRepository detailCache,
        HardwareComparisonFactory hardwareFactory,
        MyGamesViewModel library)
    {
        _library = library;
        _site = site;
        _detailCache = detailCache;
        _hardwareFactory = hardwareFactory;
        _downloads = downloads;
        _gameState = gameState;
        _collections = collections;
        // Every tick reruns RefreshDownloadAsync so the download progress and primary button track
        // the download manager.
        _pollTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1.5) };
        _pollTimer.Tick += async (_, _) => await RefreshDownloadAsync().ConfigureAwait(true);
        Activity = activity;
        _details = details;
        _launch = launch;
        _translatorFeature = translatorFeature;
        // Changed may fire off the UI thread, so the notifications are posted to the application
        // dispatcher. When there is no current application, nothing is raised.
        _translatorFeature.Changed += (_, _) => System.Windows.Application.Current?.Dispatcher.InvokeAsync(() =>
        {
            OnPropertyChanged(nameof(IsTranslatorEnabled));
            OnPropertyChanged(nameof(ShowPlayTranslated));
            OnPropertyChanged(nameof(ShowTranslatorSettings));
        });
        _management = management;
        _navigation = navigation;
        _favorites = favorites;
        _messenger = messenger;
        _translation = translation;

        // Both handlers pass the message's content id on, and ReloadIfThisGameAsync ignores any id
        // other than the one shown.
        messenger.Subscribe<PlaySessionChangedMessage>(this, message => ReloadIfThisGameAsync(message.ContentId));
        messenger.Subscribe<FavoriteChangedMessage>(this, message => ReloadIfThisGameAsync(message.ContentId));
    }

    public bool IsTranslatorEnabled => _translatorFeature.IsEnabled;
    public bool ShowPlayTranslated => IsInstalled && IsTranslatorEnabled;
    public bool ShowTranslatorSettings => IsInstalled && IsTranslatorEnabled;

    /// <summary>Loads every section of the page from local data — sessions, folder, badge, and the
    /// editorial the site returned when the game was installed; nothing here waits on the network.</summary>
    public async Task LoadAsync(int contentId)
    {
        // The new id is stored before any await, so background loads still running for the
        // previous game see a mismatch and drop their results.
        _contentId = contentId;
        IsLoading = true;
        try
        {
            // ConfigureAwait(true) keeps the continuation on the UI thread, which the property
            // setters and ObservableCollections below need.
            var details = await _details.GetAsync(contentId).ConfigureAwait(true);
            if (details == null)
            {
                NotFound = true;
                return;
            }
            // Cleared here because RefreshDownloadAsync does nothing while NotFound is true.
            NotFound = false;
            // Apply runs before the download refresh because RefreshDownloadAsync reads
            // IsInstalled, IsRunning, IsExternal and _badge, all of which Apply sets.
            Apply(details);
            // One refresh before the timer starts, so the button is right straight away instead of
            // after the first 1.5-second tick.
            await RefreshDownloadAsync().ConfigureAwait(true);
            _pollTimer.Start();
            // These are deliberately not awaited. Each one of the page's own loaders catches its
            // own exceptions and guards against a changed _contentId.
            _ = LoadSimilarAsync(contentId);
            _ = LoadHardwareAsync(contentId);
            _ = LoadUpdateAsync(contentId);
            _ = Activity.LoadAsync(contentId);
            // An installed game started from an older edition of the app may carry no editorial —
            // one attempt against the site fills the page without a reinstall.
            if (details.Editorial == null && !details.IsExternal && contentId > 0)
                _ = FillEditorialFromWebsiteAsync(contentId);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            // A failure while reading the local details is treated like a missing game, so the
            // not-found state is shown.
            System.Diagnostics.Trace.TraceWarning("Local game details failed: " + ex.Message);
            NotFound = true;
        }
        finally
        {
            // Runs on every path, including the early return for missing details.
            IsLoading = false;
        }
    }

    private void Apply(LocalGameDetails d)
    {
        Title = d.Title;
        CoverUrl = d.CoverUrl;
        IsInstalled = d.IsInstalled;
        IsExternal = d.IsExternal;
        IsRunning = d.IsRunning;
        IsFavorite = d.IsFavorite;
        _folder = d.DownloadFolder;
        // A null, empty or whitespace folder hides the folder actions.
        HasFolder = !string.IsNullOrWhiteSpace(d.DownloadFolder);
        // Any badge value not listed gives an empty text; an empty badge text also stops the
        // installed-version suffix below.
        BadgeText = d.Badge switch
        {
            GameBadge.Running => "در حال اجرا",
            GameBadge.Installing => "در حال نصب",
            GameBadge.MissingFile => "فایل اجرایی گم‌شده",
            GameBadge.ReadyToInstall => "آماده\u200Cی نصب",
            GameBadge.Installed => "نصب\u200Cشده",
            GameBadge.External => "بازی خارجی",
            GameBadge.DownloadedOnly => "فقط دانلودشده",
            GameBadge.Downloading => "در حال دانلود",
            _ => string.Empty,
        };
        InstallPath = string.IsNullOrWhiteSpace(d.InstallPath) ? "نصب نشده" : d.InstallPath;
        // A size of zero or less shows the dash rather than "0 bytes".
        SizeText = d.SizeBytes > 0 ? PersianFormat.Bytes(d.SizeBytes) : "—";
        InstalledAtText = d.InstalledAtUtc is { } installed ? PersianFormat.LongDate(installed.ToLocalTime()) : "—";
        VersionText = string.IsNullOrWhiteSpace(d.Version) ? "—" : PersianFormat.Digits(d.Version);

        // The installed version is appended only when the game is installed, a version is known
        // (VersionText is not the dash) and the badge text is non-empty.
        if (d.IsInstalled && VersionText != "—" && BadgeText.Length > 0)
            BadgeText = BadgeText + " — نسخه\u200Cی نصب\u200Cشده: " + VersionText;
        // Less than a full minute counts as never played; 45 seconds of play, for example, still
        // shows the not-yet-played text.
        TotalPlayedText = d.TotalPlayed.TotalMinutes >= 1
            ? PersianFormat.Duration(d.TotalPlayed)
            : "هنوز اجرا نشده";
        SessionCountText = d.SessionCount > 0
            ? PersianFormat.Number(d.SessionCount) + " بار"
            : "—";
        // Combines the relative time with the short date in parentheses; LastPlayedRelative and
        // LastPlayedDate below hold the same two parts separately.
        LastPlayedText = d.LastPlayedUtc is { } last
            ? PersianFormat.Relative(last.ToLocalTime(), DateTime.Now) + " (" + PersianFormat.ShortDate(last.ToLocalTime()) + ")"
            : "—";
        LastPlayedRelative = d.LastPlayedUtc is { } rel
            ? PersianFormat.Relative(rel.ToLocalTime(), DateTime.Now) : "—";
        LastPlayedDate = d.LastPlayedUtc is { } lastDate ? PersianFormat.ShortDate(lastDate.ToLocalTime()) : string.Empty;
        // Trailing slashes are trimmed so that a path like "D:\Games\Foo\" yields "Foo". When no
        // file name comes out, the whole path is shown.
        InstallFolderName = !string.IsNullOrWhiteSpace(d.InstallPath)
            ? Path.GetFileName(d.InstallPath.TrimEnd('\\', '/')) is { Length: > 0 } name ? name : d.InstallPath
            : "—";
        _badge = d.Badge;
        HasTranslationProfile = d.HasTranslationProfile;
        TranslationText = d.HasTranslationProfile
            ? (d.TranslationAreaCount > 0
                ? "ناحیه‌ی ترجمه ذخیره شده (" + PersianFormat.Number(d.TranslationAreaCount) + " ناحیه)"
                : "ناحیه‌ی ترجمه ذخیره شده")
            : "هنوز تنظیم نشده";

        // The list is rebuilt from scratch on every Apply, so sessions from a previous game or an
        // earlier load never remain.
        Sessions.Clear();
        foreach (var session in d.RecentSessions)
        {
            var started = session.StartedAtUtc.ToLocalTime();
            // Each line shows the long local date followed by the 24-hour time. The time is
            // formatted with the invariant culture and then passed through PersianFormat.Digits.
            Sessions.Add(new SessionLineViewModel(
                PersianFormat.LongDate(started) + " — " + PersianFormat.Digits(started.ToString("HH:mm", CultureInfo.InvariantCulture)),
                PersianFormat.DurationSeconds(session.DurationSeconds),
                session.LaunchSource switch
                {
                    PlayLaunchSource.Translation => "اجرای فارسی",
                    PlayLaunchSource.Shortcut => "میان‌بر",
                    _ => "دکمه‌ی اجرا",
                }));
        }

        // Must come after Title is set, because ApplyEditorial compares the English title with
        // Title.
        ApplyEditorial(d.Editorial);
        OnPropertyChanged(nameof(HasSessions));
        // Raised again after all the fields are set, even though the IsInstalled and IsRunning
        // hooks raise it as well.
        OnPropertyChanged(nameof(CanPlay));
    }

    /// <summary>Shows the editorial half of the head — genres, year, age rating, the synopsis, and
    /// the gallery; empty lines where the editorial has nothing. Nothing here reaches the site.</summary>
    private void ApplyEditorial(GameEditorial? editorial)
    {
        // A null editorial clears every editorial line to empty, so nothing from the previous game
        // is left on screen.
        Genres = editorial?.Genres ?? Array.Empty<string>();
        YearText = editorial?.ReleaseYear is { } year ? PersianFormat.Digits(year.ToString(CultureInfo.InvariantCulture)) : string.Empty;
        AgeRatingText = string.IsNullOrWhiteSpace(editorial?.AgeRating) ? string.Empty : PersianFormat.Digits(editorial.AgeRating!);
        Synopsis = editorial?.Synopsis ?? string.Empty;
        Gallery = editorial?.Images ?? Array.Empty<string>();
        // Every fresh editorial starts with the synopsis collapsed.
        IsSynopsisExpanded = false;
        var english = editorial?.EnglishTitle;
        // An English title that matches the local title, ignoring case, is dropped so the hero
        // does not show the same name twice.
        EnglishTitle = english is { Length: > 0 } && !string.Equals(english, Title, StringComparison.OrdinalIgnoreCase) ? english : string.Empty;
        Platforms = editorial?.PlatformList ?? Array.Empty<string>();
        Developers = editorial?.DeveloperList ?? Array.Empty<string>();
        Publishers = editorial?.PublisherList ?? Array.Empty<string>();
        Countries = editorial?.CountryList ?? Array.Empty<string>();
        SiteVersionText = string.IsNullOrWhiteSpace(editorial?.GameVersion) ? string.Empty : PersianFormat.Digits(editorial!.GameVersion!);
        // Flags that FeatureLabel does not recognise come back as null and are filtered out here.
        FeatureTags = (editorial?.FeatureList ?? Array.Empty<string>())
            .Select(FeatureLabel)
            .Where(label => label is not null)
            .Select(label => label!)
            .ToList();
        // These properties have no NotifyPropertyChangedFor, so they are raised by hand once their
        // sources are set.
        OnPropertyChanged(nameof(HasPlatforms));
        OnPropertyChanged(nameof(HasCountries));
        OnPropertyChanged(nameof(HasFeatureTags));
        OnPropertyChanged(nameof(HasCompanies));
        OnPropertyChanged(nameof(HasDevelopers));
        OnPropertyChanged(nameof(HasPublishers));
        OnPropertyChanged(nameof(HasVersion));
        OnPropertyChanged(nameof(PillsRowOne));
        OnPropertyChanged(nameof(PillsRowTwo));
    }

    /// <summary>The site's feature flags, written out the way the website does — an unknown flag is
    /// not shown rather than shown raw.</summary>
    private static string? FeatureLabel(string flag) => flag.Trim().ToLowerInvariant() switch
    {
        "has_farsi_patch" => "دارای پچ فارسی ساز",
        "has_subtitles" => "دارای زیرنویس فارسی",
        "has_farsi_version" => "دارای نسخه فارسی",
        "has_dubbing" => "دارای دوبله فارسی",
        _ => null,
    };

    /// <summary>Opens the website's results page for a pill's term, given as "kind|value".</summary>
    [RelayCommand]
    private void OpenTerm(string? spec)
    {
        // Splits at the first '|'. The spec is rejected when it is null, has no separator, starts
        // with one, or ends with one. For example, "genre|Action" navigates to
        // "/categories/genre/Action"; only the value part is URL-escaped.
        var separator = spec?.IndexOf('|', StringComparison.Ordinal) ?? -1;
        if (spec == null || separator <= 0 || separator == spec.Length - 1)
            return;
        _navigation.NavigateToWebPath("/categories/" + spec[..separator] + "/" + Uri.EscapeDataString(spec[(separator + 1)..]));
    }

    /// <summary>Fetches the game's editorial from the website for an older install and, when the
    /// site has one, fills the loaded head — quietly; the page is complete without it.</summary>
    private async Task FillEditorialFromWebsiteAsync(int contentId)
    {
        try
        {
            var editorial = await _details.RefreshEditorialAsync(contentId);
            // The fetched editorial is applied only when it has content and the same game is still
            // shown.
            if (editorial != null && editorial.HasAny && contentId == _contentId)
                ApplyEditorial(editorial);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            // Only the exception's type name is logged, not its message.
            System.Diagnostics.Trace.TraceWarning("Game story could not be fetched: " + ex.GetType().Name);
        }
    }

    /// <summary>Reloads the page when a play session or favorite change concerns the game it shows.</summary>
    private async Task ReloadIfThisGameAsync(int contentId)
    {
        // A message about another game, or one arriving before any game is loaded, leaves the page
        // alone.
        if (contentId != _contentId || _contentId == 0) return;
        await LoadAsync(_contentId).ConfigureAwait(true);
    }

    /// <summary>Checks the website for a newer version than the installed one — a successful check
    /// either offers the update or is silent. Any failure says nothing at all.</summary>
    private async Task LoadUpdateAsync(int contentId)
    {
        try
        {
            // Cleared first, so that an update banner from a previously shown game is gone even
            // when a check below returns early.
            HasUpdate = false;
            if (contentId <= 0 || IsExternal) return;
            var state = await _gameState.GetAsync(contentId).ConfigureAwait(true);
            // A result that comes back after the user moved to another game is ignored.
            if (contentId != _contentId || !state.UpdateAvailable) return;
            UpdateText = string.IsNullOrWhiteSpace(state.LatestVersion)
                ? "نسخه\u200Cی تازه\u200Cای از این بازی در سایت هست."
                : "نسخه‌ی تازه در سایت: " + state.LatestVersion;
            HasUpdate = true;
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            System.Diagnostics.Trace.TraceWarning("Update check failed: " + ex.Message);
        }
    }

    /// <summary>Takes the site's published minimum and recommended setups from the detail cache,
    /// compares each to the user's hardware, and fills the card — quietly, leaving the card hidden on any miss.</summary>
    private async Task LoadHardwareAsync(int contentId)
    {
        try
        {
            // Cleared first, so that a previous game's card disappears even when this game has no
            // cached requirements.
            Hardware = null;
            if (contentId <= 0 || IsExternal)
            {
                return;
            }

            var detail = await _detailCache.GetAsync(contentId);
            if (detail?.SystemRequirements == null)
            {
                return;
            }

            var viewModel = await _hardwareFactory.CreateAsync(detail, HeroTitle, 0, Domain.Settings.LorvedexAppsLayout.DownloadsFolder);
            // The comparison can take a while, so the shown game is checked again before it is
            // assigned.
            if (contentId != _contentId)
            {
                return;
            }

            Hardware = viewModel;
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            System.Diagnostics.Trace.TraceWarning("Hardware comparison failed: " + ex.Message);
        }
    }

    /// <summary>Loads the games sharing this game's developer, publisher, or genre and
    /// fills the similar-games carousel.</summary>
    private async Task LoadSimilarAsync(int contentId)
    {
        try
        {
            if (contentId <= 0 || IsExternal)
            {
                return;
            }

            // Waits briefly for the editorial, so the page has something to search by.
            for (var wait = 0; Genres.Count == 0 && Developers.Count == 0 && Publishers.Count == 0 && wait < 6; wait++)
                await Task.Delay(500).ConfigureAwait(true);

            // At most two developers, two publishers and two genres are used, in that order, so
            // there are up to six site queries. If the editorial is still empty after the wait
            // above (six × 500 ms, 3 seconds in total), the list is empty and nothing is queried.
            var terms = new List<ValueTuple<string, string>>();
            terms.AddRange(Developers.Take(2).Select(d => ("developer", d)));
            terms.AddRange(Publishers.Take(2).Select(p => ("publisher", p)));
            terms.AddRange(Genres.Take(2).Select(g => ("genre", g)));

            // Games are gathered across the terms, leaving out the current game and any id already
            // picked. A failed query is skipped.
            var picked = new List<Api.SiteGameSummary>();
            foreach (var (kind, value) in terms)
            {
                var result = await _site.GetGamesByTermAsync(kind, value);
                if (result.IsSuccess)
                {
                    picked.AddRange(result.Value.Where(g => g.Id != contentId && picked.All(p => p.Id != g.Id)));
                }

                // Stops querying further terms once 18 or more games are picked. A term can push
                // the count past 18, and the Take below trims it.
                if (picked.Count >= 18)
                {
                    break;
                }
            }

            // The collection is only touched if the page still shows the game that these queries
            // were run for.
            if (contentId != _contentId)
            {
                return;
            }

            SimilarGames.Clear();
            foreach (var game in picked.Take(18))
            {
                SimilarGames.Add(new SimilarGameViewModel(
                    game.Id,
                    string.IsNullOrWhiteSpace(game.PersianTitle) ? game.Title : game.PersianTitle,
                    game.CoverImageUrl,
                    new RelayCommand(() => _ = OpenSimilarAsync(game.Id)),
                    new GameHoverInfo(new DashboardGame(
                        game.Id,
                        game.Title,
                        game.CoverImageUrl,
                        null,
                        TimeSpan.Zero,
                        false,
                        false,
                        false,
                        null,
                        null,
                        game.PersianTitle,
                        game.ReleaseYear,
                        null),
                    _ => Task.FromResult<IReadOnlyList<string>>(game.Genres ?? Array.Empty<string>()))));
            }
            // Raised by hand, because a change to the SimilarGames collection does not update this
            // property.
            HasSimilarGames = SimilarGames.Count > 0;
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            System.Diagnostics.Trace.TraceWarning("Similar games failed: " + ex.Message);
        }
    }

    /// <summary>Opens a similar game's page: the local detail page when the game is in the local library, the website page otherwise.</summary>
    [RelayCommand]
    private async Task OpenSimilarAsync(int contentId)
    {
        if (contentId <= 0)
        {
            return;
        }

        // Any game that has local details opens in the app's own detail page; otherwise the
        // website's content page opens.
        var local = await _details.GetAsync(contentId).ConfigureAwait(true);
        if (local != null)
        {
            _navigation.NavigateToGameDetails(contentId);
            return;
        }

        _navigation.NavigateToWebPath($"/content/{contentId}");
    }

    /// <summary>
    /// The only place the poll timer is stopped.
    /// </summary>
    public void StopPolling() => _pollTimer.Stop();

    /// <summary>The unfinished tasks of the game's newest download box — what the primary button
    /// pauses or resumes.</summary>
    private System.Collections.Generic.IReadOnlyList<System.Guid> _boxTaskIds = System.Array.Empty<System.Guid>();

    private async Task RefreshDownloadAsync()
    {
        // With no game loaded or the game not found, the buttons keep their current state.
        if (_contentId == 0 || NotFound) return;
        IReadOnlyList<DownloadTaskView> all;
        try
        {
            all = await _downloads.GetAllAsync().ConfigureAwait(true);
        }
        catch (System.Exception ex) when (ex is not System.OperationCanceledException)
        {
            // A local glitch — leave the buttons as they are.
            return;
        }
        // Picks the game's tasks, groups them by BoxTitle, keeps only the groups with at least one
        // task not "Complete", and takes the group with the newest creation time. With no such
        // group, box is null.
        var box = all.Where(t => t.ContentId == _contentId).ToList()
            .GroupBy(t => t.BoxTitle).Where(g => g.Any(t => t.Status != "Complete"))
            .OrderByDescending(g => g.Max(t => t.CreatedAtUtc)).FirstOrDefault()?.ToList();
        // Only the unfinished tasks are paused or resumed; completed ones are left out.
        _boxTaskIds = box?.Where(t => t.Status != "Complete").Select(t => t.Id).ToList() ?? new();
        var hasActive = box?.Any(t => t.Status is "Active" or "Queued") == true;
        var total = box?.Sum(t => t.TotalBytes) ?? 0;
        var done = box?.Sum(t => t.CompletedBytes) ?? 0;
        // Progress is measured across the whole box. For example, 250 of 1000 bytes gives 25,
        // shown as "25" in Persian digits with the percent sign. A total of zero gives 0, and the
        // clamp keeps the value between 0 and 100.
        var pct = total > 0 ? System.Math.Clamp(done * 100.0 / total, 0, 100) : 0;
        var percentText = PersianFormat.Number((long)System.Math.Round(pct)) + "٪";
        ProgressPercent = pct;
        // The progress bar is hidden once the game is installed, even when an unfinished box still
        // exists.
        ShowProgress = box != null && !IsInstalled;
        ProgressText = ShowProgress ? percentText : string.Empty;
        IsBusyInstalling = _badge == GameBadge.Installing;
        // The states are checked in priority order: running, installed, installing, active
        // download, paused download, ready to install, external, and finally not downloaded.
        if (IsRunning)
        {
            PrimaryText = "در حال اجرا";
            PrimaryIcon = Wpf.Ui.Controls.SymbolRegular.Play24;
            PrimaryEnabled = false;
        }
        else if (IsInstalled)
        {
            PrimaryText = "اجرای بازی";
            PrimaryIcon = Wpf.Ui.Controls.SymbolRegular.Play24;
            PrimaryEnabled = CanPlay;
        }
        else if (_badge == GameBadge.Installing)
        {
            PrimaryText = "در حال نصب…";
            PrimaryIcon = Wpf.Ui.Controls.SymbolRegular.ArrowSync24;
            PrimaryEnabled = false;
        }
        else if (box != null && hasActive)
        {
            PrimaryText = "در حال دانلود… " + percentText + " (توقف)";
            PrimaryIcon = Wpf.Ui.Controls.SymbolRegular.Pause24;
            PrimaryEnabled = true;
        }
        else if (box != null)
        {
            PrimaryText = "ادامه\u200Cی دانلود " + percentText;
            PrimaryIcon = Wpf.Ui.Controls.SymbolRegular.Play24;
            PrimaryEnabled = true;
        }
        else if (_badge is GameBadge.ReadyToInstall or GameBadge.DownloadedOnly)
        {
            PrimaryText = "نصب بازی";
            PrimaryIcon = Wpf.Ui.Controls.SymbolRegular.ArrowCircleDown24;
            PrimaryEnabled = true;
        }
        else if (IsExternal)
        {
            PrimaryText = "اجرای بازی";
            PrimaryIcon = Wpf.Ui.Controls.SymbolRegular.Play24;
            PrimaryEnabled = false;
        }
        else
        {
            PrimaryText = "دانلود بازی";
            PrimaryIcon = Wpf.Ui.Controls.SymbolRegular.ArrowDownload24;
            PrimaryEnabled = true;
        }
        // The exact button behind PrimaryText.
        _primaryMode = IsRunning ? PrimaryMode.None
            : IsInstalled ? PrimaryMode.Play
            : _badge == GameBadge.Installing ? PrimaryMode.None
            : box != null && hasActive ? PrimaryMode.Pause
            : box != null ? PrimaryMode.Resume
            : _badge is GameBadge.ReadyToInstall or GameBadge.DownloadedOnly ? PrimaryMode.Install
            : IsExternal ? PrimaryMode.None
            : PrimaryMode.Download;
    }

    private enum PrimaryMode { None, Play, Pause, Resume, Install, Download }

    private PrimaryMode _primaryMode = PrimaryMode.None;

    [RelayCommand]
    private async Task PrimaryActionAsync()
    {
        // In None mode the click does nothing except the refresh at the end.
        switch (_primaryMode)
        {
            case PrimaryMode.Play:
                await PlayAsync().ConfigureAwait(true);
                break;
            case PrimaryMode.Pause:
                // Every unfinished task of the box is paused in parallel; Resume below does the
                // same with resume calls.
                await Task.WhenAll(_boxTaskIds.Select(id => _downloads.PauseAsync(id))).ConfigureAwait(true);
                break;
            case PrimaryMode.Resume:
                await Task.WhenAll(_boxTaskIds.Select(id => _downloads.ResumeAsync(id))).ConfigureAwait(true);
                break;
            case PrimaryMode.Install:
                // A failed install start is shown in a warning modal that carries the error's
                // message.
                var started = await _gameState.StartInstallAsync(_contentId);
                if (started.IsFailure)
                    GalteNo.UI.Views.Modal.MessageModal.Show("نصب بازی", started.Error.Message, GalteNo.UI.Views.Modal.MessageKind.Warning, "باشه");
                break;
            case PrimaryMode.Download:
                _navigation.NavigateToWebPath($"/content/{_contentId}");
                break;
        }
        // Refreshing after the action lets the button show the new state without waiting for the
        // next timer tick.
        await RefreshDownloadAsync().ConfigureAwait(true);
    }

    /// <summary>Fills the more-menu collections from the account: one checkbox row per collection, the
    /// ones that already hold this game checked.</summary>
    private async Task FillCollectionOptionsAsync()
    {
        var state = await _collections.GetAsync();
        CollectionOptions.Clear();
        // Collections whose GameIds is null are left out; each remaining row starts checked when
        // the game's id is in the collection.
        foreach (var collection in state.Collections.Where(c => c.GameIds != null))
            CollectionOptions.Add(new CollectionPickViewModel(
                collection.Id, collection.Name, collection.GameIds.Contains(_contentId), ToggleMembershipAsync));
        HasCollectionOptions = CollectionOptions.Count > 0;
    }

    /// <summary>
    /// Removes the game when the row is currently a member and adds it otherwise. IsMember flips
    /// only after the call succeeds, so on failure the checkbox stays as it was.
    /// </summary>
    private async Task ToggleMembershipAsync(CollectionPickViewModel pick)
    {
        try
        {
            if (pick.IsMember)
                await _collections.RemoveFromCollectionAsync(pick.Id, new[] { _contentId });
            else
                await _collections.AddToCollectionAsync(pick.Id, new[] { _contentId });
            pick.IsMember = !pick.IsMember;
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            System.Diagnostics.Trace.TraceWarning("Collection could not be changed: " + ex.Message);
        }
    }

    [RelayCommand]
    private void Back() => _navigation.NavigateToInstalledGames();

    /// <summary>Opens a gallery shot — the one clicked first, the rest of the shots to
    /// page through.</summary>
    [RelayCommand]
    private void OpenImage(string? address)
    {
        if (address != null)
            GalteNo.UI.Views.GalleryWindow.Open(Title, Gallery, Math.Max(0, Gallery.ToList().IndexOf(address)));
    }
    [RelayCommand]
    private void ToggleSynopsis() => IsSynopsisExpanded = !IsSynopsisExpanded;

    /// <summary>Opens or closes the header's more menu — on the way open, fills the collections and
    /// fetches the library card behind it.</summary>
    [RelayCommand]
    private async Task ToggleMoreAsync()
    {
        // The collections and library card are fetched only on the way open, and before the flag
        // flips, so the menu opens already filled.
        if (!IsMoreOpen)
        {
            await FillCollectionOptionsAsync().ConfigureAwait(true);
            MenuCard = await _library.CardForAsync(_contentId).ConfigureAwait(true);
        }
        IsMoreOpen = !IsMoreOpen;
    }

    [RelayCommand]
    private async Task PlayAsync()
    {
        // The && short-circuits, so when CanPlay is false the launcher is never called. IsRunning
        // is set only when the launch reports success.
        var launched = CanPlay && await _launch.PlayAsync(_contentId, Title).ConfigureAwait(true);
        if (launched)
            IsRunning = true;
    }

    [RelayCommand]
    private async Task PlayTranslatedAsync()
    {
        var launched = CanPlay && await _launch.PlayTranslatedAsync(_contentId, Title).ConfigureAwait(true);
        if (launched)
            IsRunning = true;
    }

    [RelayCommand]
    private void OpenFolder()
    {
        IsMoreOpen = false;
        // The menu is closed before the folder opens.
        _management.OpenFolder(_folder!);
    }

    [RelayCommand]
    private async Task CreateShortcutAsync()
    {
        IsMoreOpen = false;
        await _management.CreateShortcutAsync(_contentId, Title).ConfigureAwait(true);
    }

    [RelayCommand]
    private async Task DeleteAsync()
    {
        IsMoreOpen = false;
        // After a confirmed uninstall, the page goes back to the game list; if it is declined or
        // fails, the page reloads to show the current state.
        if (await _management.ConfirmAndUninstallAsync(_contentId, Title).ConfigureAwait(true)) _navigation.NavigateToInstalledGames();
        else await LoadAsync(_contentId).ConfigureAwait(true);
    }

    [RelayCommand]
    private async Task ToggleFavoriteAsync()
    {
        IsMoreOpen = false;
        // The value returned by the favorites service, not a local flip of IsFavorite, becomes the
        // shown state.
        var nowFavorite = await _favorites.ToggleFavoriteAsync(_contentId).ConfigureAwait(true);
        IsFavorite = nowFavorite;
    }

    /// <summary>Opens this game's translation-data editor over the page, then reloads the page.</summary>
    [RelayCommand]
    private async Task OpenTranslationSettingsAsync()
    {
        IsMoreOpen = false;
        var window = new GalteNo.UI.Views.GameTranslationDataWindow(HeroTitle,
            new GameTranslationDataViewModel(_translation, _contentId));
        GalteNo.UI.Views.Modal.ModalWindow.PlaceOver(window);
        // The page reloads once PlaceOver returns, so translation profile changes show on the
        // page.
        await LoadAsync(_contentId).ConfigureAwait(true);
    }

    /// <summary>Runs one of the library page's card actions from this page's more menu against the
    /// game's library card, fetched when the menu has none.</summary>
    [RelayCommand]
    private async Task RunLibraryActionAsync(string? action)
    {
        IsMoreOpen = false;
        // The card cached by ToggleMoreAsync is used when present; otherwise it is fetched again.
        var card = MenuCard ?? await _library.CardForAsync(_contentId).ConfigureAwait(true);
        if (card is null || action is null) return;
        // The card's own button ids, each mapped to a command of the library page.
        System.Windows.Input.ICommand? command = action switch
        {
            "UpdateOnSite" => _library.OpenUpdateOnSiteCommand,
            "Hide" => _library.ToggleHiddenCommand,
            "OpenDownloadFolder" => _library.OpenFolderCommand,
            "OpenInstallFolder" => _library.OpenInstallFolderCommand,
            "CheckInstall" => _library.CheckInstallCommand,
            "InstallInFolder" => _library.InstallInFolderCommand,
            "Move" => _library.MoveGameCommand,
            "ChooseCover" => _library.ChooseCoverCommand,
            "ResetCover" => _library.ResetCoverCommand,
            "RemoveFromAccount" => _library.RemoveFromAccountCommand,
            _ => null,
        };
        // Async commands are awaited so the reload sees their result. An unknown action maps to
        // null and runs nothing, but the page still reloads.
        if (command is IAsyncRelayCommand async)
            await async.ExecuteAsync(card).ConfigureAwait(true);
        else
            command?.Execute(card);
        await LoadAsync(_contentId).ConfigureAwait(true);
    }

    [RelayCommand]
    private void OpenOnWebsite()
    {
        IsMoreOpen = false;
        // Opens the same website content path that the Download mode uses.
        _navigation.NavigateToWebPath($"/content/{_contentId}");
    }
}
