/*
 * Backs the "my games" library screen: it keeps every library game in _all, narrows it by the
 * active filter or collection, genre chips, a release-year range and search text, then sorts it
 * into Items for the view. User commands change Filter, Sort, ViewMode or the facets, and those
 * changes funnel back into ApplyFilterAndSort, while _restoring suppresses reapplying and saving
 * during bulk updates and the restore of saved preferences. Messenger messages, site-library
 * changes and collection pulls all reload the list through InitializeAsync. Launcher and
 * translation-session events update the running state and play-button text of the matching cards.
 */
using System.Collections.ObjectModel;
using System.Windows;
using CommunityToolkit.Mvvm.Input;
using CommunityToolkit.Mvvm.ComponentModel;
using GalteNo.AppServices;
using GalteNo.AppServices.Messages;
using GalteNo.Domain.Library;
using GalteNo.Installation;
using GalteNo.UI.Services;

namespace GalteNo.UI.ViewModels;

public sealed partial class MyGamesViewModel : ObservableObject
{
    /// <summary>
    /// Genre lists fetched per content id. Only non-empty lists are stored, so a game whose genres
    /// come back empty is asked for again on every lookup.
    /// </summary>
    private readonly Dictionary<int, IReadOnlyList<string>> _genreCache = new Dictionary<int, IReadOnlyList<string>>();
    /// <summary>
    /// Genre values the user has switched on. RebuildGenreChips trims this set to the genres still
    /// shown as chips.
    /// </summary>
    private readonly HashSet<string> _selectedGenres = [];
    private readonly HashSet<int> _selectedIds = [];

    private List<GameCard> _all = [];

    private MyGamesState _arrangement = MyGamesState.Empty;
    private Dictionary<int, GameProgress> _progress = [];

    public ObservableCollection<CollectionChipViewModel> Collections { get; } = [];
    public ObservableCollection<HealthItemViewModel> HealthItems { get; } = [];
    public bool HasSelection => SelectedCount > 0;
    public bool IsBatchIdle => !IsBatchRunning;
    public bool HasHealthItems => HealthItems.Count > 0;
    /// <summary>
    /// Each of these filter flags is false while a collection is active, so the view never shows a
    /// filter button and a collection chip selected at the same time.
    /// </summary>
    public bool IsAllFilterActive => ActiveCollectionId == null && Filter == MyGamesFilter.All;
    public bool IsInstalledFilterActive => ActiveCollectionId == null && Filter == MyGamesFilter.Installed;
    public bool IsDownloadedFilterActive => ActiveCollectionId == null && Filter == MyGamesFilter.DownloadedNotInstalled;
    public bool IsDownloadingFilterActive => ActiveCollectionId == null && Filter == MyGamesFilter.Downloading;
    public bool IsFavoritesFilterActive => ActiveCollectionId == null && Filter == MyGamesFilter.Favorites;
    public bool IsNeedsUpdateFilterActive => ActiveCollectionId == null && Filter == MyGamesFilter.NeedsUpdate;
    public bool IsNeverPlayedFilterActive => ActiveCollectionId == null && Filter == MyGamesFilter.NeverPlayed;
    public bool IsMissingFilterActive => ActiveCollectionId == null && Filter == MyGamesFilter.MissingFile;
    public bool IsExternalFilterActive => ActiveCollectionId == null && Filter == MyGamesFilter.External;
    public bool IsHiddenFilterActive => ActiveCollectionId == null && Filter == MyGamesFilter.Hidden;
    public bool IsAccountFilterActive => ActiveCollectionId == null && Filter == MyGamesFilter.InAccount;
    /// <summary>
    /// False when no collection is active or no collection in the saved arrangement has that id.
    /// </summary>
    public bool ActiveCollectionIsManual => _arrangement.Collections.FirstOrDefault(c => c.Id == ActiveCollectionId)?.IsManual == true;

    public ObservableCollection<MyGameCardViewModel> Items { get; } = [];
    public bool IsSortInstallDateActive => Sort == MyGamesSort.InstallDate;
    public bool IsSortReleaseDateActive => Sort == MyGamesSort.ReleaseDate;
    public bool IsSortRecentActivityActive => Sort == MyGamesSort.RecentActivity;
    public bool IsListView => ViewMode == MyGamesViewMode.List;
    public bool IsGridView => ViewMode == MyGamesViewMode.Grid;
    /// <summary>
    /// Facet filters count as well, so genre chips or a year bound keep this true even when Filter
    /// is All.
    /// </summary>
    public bool IsFilterActive => Filter != MyGamesFilter.All || HasFacetFilter;

    /// <summary>
    /// Filter All and any unlisted value give an empty label.
    /// </summary>
    public string CurrentFilterLabel => Filter switch
    {
        MyGamesFilter.Installed => "نصب‌شده",
        MyGamesFilter.DownloadedNotInstalled => "دانلودشده (نصب‌نشده)",
        MyGamesFilter.Downloading => "در حال دانلود",
        MyGamesFilter.Favorites => "علاقه‌مندی‌ها",
        MyGamesFilter.NeedsUpdate => "نیازمند به‌روزرسانی",
        MyGamesFilter.NeverPlayed => "هنوز اجرا نشده",
        MyGamesFilter.MissingFile => "فایل گم‌شده",
        MyGamesFilter.External => "خارجی",
        MyGamesFilter.Hidden => "مخفی",
        MyGamesFilter.InAccount => "کتابخانه‌ی حساب",
        _ => string.Empty,
    };

    /// <summary>
    /// The default arm covers Recent and any other unlisted sort value.
    /// </summary>
    public string CurrentSortLabel => Sort switch
    {
        MyGamesSort.LastPlayed => "آخرین اجرا",
        MyGamesSort.MostPlayed => "بیشترین زمان بازی",
        MyGamesSort.Title => "نام",
        MyGamesSort.Size => "حجم",
        MyGamesSort.InstallDate => "تاریخ نصب",
        MyGamesSort.ReleaseDate => "سال انتشار",
        MyGamesSort.RecentActivity => "آخرین فعالیت",
        _ => "جدیدترین",
    };

    [ObservableProperty]
    private string _searchText = string.Empty;

    [ObservableProperty]
    private string _newCollectionName = string.Empty;

    public ObservableCollection<FacetChipViewModel> GenreChips { get; } = [];
    public bool HasGenreChips => GenreChips.Count > 0;

    public ObservableCollection<string> YearChoices { get; } = [];
    [ObservableProperty]
    private string _yearFromText = "همه";
    [ObservableProperty]
    private string _yearToText = "همه";

    /// <summary>
    /// The all-years default text does not parse as an integer, so it yields null, which means that
    /// side of the range has no bound.
    /// </summary>
    private int? YearFrom => int.TryParse(YearFromText, out int value) ? value : null;
    private int? YearTo => int.TryParse(YearToText, out int value) ? value : null;

    /// <summary>
    /// While _restoring is set, only the notifications run, so several facet changes made together
    /// do not rebuild the list once per change.
    /// </summary>
    private void FacetsChanged()
    {
        OnPropertyChanged(nameof(HasFacetFilter));
        OnPropertyChanged(nameof(IsFilterActive));
        if (!_restoring)
        {
            ApplyFilterAndSort();
        }
    }

    private void RebuildGenreChips()
    {
        // Genre chips are built from the games whose genres are known, at most 30, ordered by how many games
        // carry each genre and then alphabetically, so the chip row stays short and stable between
        // rebuilds.
        List<IGrouping<string, string>> groups = _all.SelectMany(g => g.Facts.Genres ?? [])
            .GroupBy(g => g, StringComparer.CurrentCulture)
            .OrderByDescending(g => g.Count()).ThenBy(g => g.Key, StringComparer.CurrentCulture)
            .Take(30).ToList();
        // A selected genre that has dropped out of the top 30, or out of the library, is forgotten
        // here, so it cannot keep filtering the list without a visible chip.
        _selectedGenres.IntersectWith(groups.Select(g => g.Key));
        GenreChips.Clear();
        foreach (IGrouping<string, string> group in groups)
        {
            GenreChips.Add(new FacetChipViewModel(group.Key, group.Count(), _selectedGenres.Contains(group.Key), OnGenreChipChanged));
        }

        // Year choices come only from games with a known release year, newest first, each listed once; an empty
        // library leaves just the all-years entry.
        List<int> years = _all.Where(g => g.Facts.ReleaseYear.HasValue).Select(g => g.Facts.ReleaseYear!.Value).Distinct().OrderByDescending(y => y).ToList();
        // The current range is kept before YearChoices is cleared. For example, if "2019" was
        // chosen and no game is from 2019 any more, that side falls back to all years; otherwise
        // it stays as it was.
        string from = YearFromText;
        string to = YearToText;
        // Setting the year texts below would otherwise go through FacetsChanged and reapply the
        // filter while the choices are still being rebuilt.
        _restoring = true;
        YearChoices.Clear();
        YearChoices.Add(AllYearsText);
        foreach (int year in years)
        {
            YearChoices.Add(year.ToString(System.Globalization.CultureInfo.InvariantCulture));
        }
        YearFromText = YearChoices.Contains(from) ? from : AllYearsText;
        YearToText = YearChoices.Contains(to) ? to : AllYearsText;
        _restoring = false;
        OnPropertyChanged(nameof(HasGenreChips));
        OnPropertyChanged(nameof(HasFacetFilter));
        OnPropertyChanged(nameof(IsFilterActive));
    }

    /// <summary>
    /// Callback given to each genre chip, keeping _selectedGenres in step with the chip's on state
    /// before the list is refiltered.
    /// </summary>
    private void OnGenreChipChanged(FacetChipViewModel chip)
    {
        if (chip.IsOn)
        {
            _selectedGenres.Add(chip.Value);
        }
        else
        {
            _selectedGenres.Remove(chip.Value);
        }

        FacetsChanged();
    }

    [RelayCommand]
    private void ClearFacets()
    {
        // The set is cleared first, so resetting each chip only has to update its visual state.
        _selectedGenres.Clear();
        foreach (FacetChipViewModel chip in GenreChips)
        {
            chip.IsOn = false;
        }

        // Both year bounds are reset under the flag, and the single FacetsChanged call afterwards
        // refilters once.
        _restoring = true;
        YearFromText = AllYearsText;
        YearToText = AllYearsText;
        _restoring = false;
        FacetsChanged();
    }

    public ObservableCollection<CollectionCardViewModel> CollectionCards { get; } = [];

    [ObservableProperty]
    private string _pickerTitle = string.Empty;

    [ObservableProperty]
    private string _pickerName = string.Empty;

    [ObservableProperty]
    private string _pickerSearch = string.Empty;

    public ObservableCollection<PickerGameViewModel> PickerGames { get; } = [];
    private readonly HashSet<int> _pickerChecked = [];
    /// <summary>
    /// Ids kept out of the collection picker's game list.
    /// </summary>
    private HashSet<int> _pickerExcluded = [];

    public ObservableCollection<CollectionPickViewModel> BulkCollectionOptions { get; } = [];

    public bool IsTranslatorEnabled => _translatorFeature.IsEnabled;

    public bool IsSortTitleActive => Sort == MyGamesSort.Title;
    public bool IsSortSizeActive => Sort == MyGamesSort.Size;
    public bool IsSortLastPlayedActive => Sort == MyGamesSort.LastPlayed;
    public bool IsSortMostPlayedActive => Sort == MyGamesSort.MostPlayed;

    public bool IsSortRecentActive => Sort == MyGamesSort.Recent;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(CardWidth), nameof(CardHeight), nameof(IsSmallCards), nameof(IsMediumCards), nameof(IsLargeCards))]
    private string _cardSize = "Medium";

    public string TranslatedPlayButtonText => _translationSessionService.Status switch
    {
        TranslationSessionStatus.Preparing => "در حال آماده‌سازی…",
        TranslationSessionStatus.LaunchingGame => "در حال اجرای بازی…",
        TranslationSessionStatus.WaitingForPlayer => "منتظر انتخاب شما…",
        TranslationSessionStatus.Active => "فارسی فعال است",
        TranslationSessionStatus.Failed => "اجرای فارسی (خطا)",
        _ => "اجرای فارسی",
    };
    public bool CanPlayTranslated => _launch.CanPlayTranslated;

    [RelayCommand]
    private void ToggleFilterMenu() => IsFilterMenuOpen = !IsFilterMenuOpen;

    [RelayCommand]
    private void ToggleSortExpanded() => IsSortExpanded = !IsSortExpanded;

    /// <summary>
    /// Stores the services and subscribes to their events. Site-library changes and collection
    /// pulls are marshalled onto the UI dispatcher because the reload touches bound collections.
    /// The messenger callbacks call InitializeAsync directly.
    /// </summary>
    public MyGamesViewModel(ILibraryService libraryService, INavigationService navigationService, IAppMessenger messenger, IGameLauncher gameLauncher, INotificationService notificationService, IGameLifecycleService gameLifecycleService, ITranslationSessionService translationSessionService, IGameLaunchActions launch, ITranslatorFeature translatorFeature, IPlaySessionService playSessions, IDownloadManagerService downloadManager, IInstalledGameStateChecker stateChecker, IFavoritesService favorites, IMyGamesPreferencesService config, IGameManagementActions management, IExternalGameDialogService externalGames, IInstallHealthService health, IMyGamesStateService stateService, IGameUpdateService updates, ILibraryFoldersService libraries, IGameMoveService move, IGameLocationDialogService locationDialogs, IInstallCheckDialogService installCheck, DownloadsViewModel downloadsViewModel, ISiteLibraryService siteLibrary, IDashboardService dashboard, ICollectionsSyncService collections)
    {
        _siteLibrary = siteLibrary;
        _dashboard = dashboard;
        _messenger = messenger;
        _installCheck = installCheck;
        _libraries = libraries;
        _move = move;
        _locationDialogs = locationDialogs;
        _stateService = stateService;
        _updates = updates;
        _libraryService = libraryService;
        _navigationService = navigationService;
        _gameLauncher = gameLauncher;
        _notificationService = notificationService;
        _gameLifecycleService = gameLifecycleService;
        _translationSessionService = translationSessionService;
        _launch = launch;
        _translatorFeature = translatorFeature;
        // This and the events subscribed below are never unsubscribed here, so the services keep
        // this view model alive for as long as they live.
        _translatorFeature.Changed += OnTranslatorSwitched;

        _playSessions = playSessions;
        _downloadManager = downloadManager;
        _stateChecker = stateChecker;
        _favorites = favorites;
        _config = config;
        _management = management;
        _externalGames = externalGames;
        _health = health;
        _downloadsViewModel = downloadsViewModel;

        _translationSessionService.StatusChanged += OnTranslationStatusChanged;

        messenger.Subscribe<DownloadCompletedMessage>(this, _ => InitializeAsync());
        messenger.Subscribe<FavoriteChangedMessage>(this, _ => InitializeAsync());
        messenger.Subscribe<PlaySessionChangedMessage>(this, _ => InitializeAsync());
        _siteLibrary.Changed += (_, _) => _ = Application.Current?.Dispatcher.InvokeAsync(InitializeAsync);
        collections.Pulled += (_, _) => _ = Application.Current?.Dispatcher.InvokeAsync(InitializeAsync);
        _gameLauncher.ProcessExited += (_, args) => OnGameProcessExited(args.ContentId);
    }

    /// <summary>
    /// The switch may be raised off the UI thread, so the property notifications and card refreshes
    /// are queued on the dispatcher. When there is no Application, as during shutdown, nothing
    /// runs.
    /// </summary>
    private void OnTranslatorSwitched(object? sender, EventArgs e)
    {
        _ = Application.Current?.Dispatcher.InvokeAsync(() =>
        {
            OnPropertyChanged(nameof(IsTranslatorEnabled));
            OnPropertyChanged(nameof(CanPlayTranslated));
            foreach (MyGameCardViewModel card in Items)
            {
                card.RefreshTranslatorVisibility();
            }
        });
    }

    /// <summary>
    /// Raised with no dispatcher hop, so the notifications go out on whatever thread reports the
    /// new status.
    /// </summary>
    private void OnTranslationStatusChanged(object? sender, TranslationSessionStatus status)
    {
        OnPropertyChanged(nameof(TranslatedPlayButtonText));
        OnPropertyChanged(nameof(CanPlayTranslated));
    }

    /// <summary>
    /// Uses a blocking Invoke, so the launcher's thread waits until the card is updated. An id with
    /// no visible card is ignored.
    /// </summary>
    private void OnGameProcessExited(int contentId)
    {
        Application.Current?.Dispatcher.Invoke(() =>
        {
            MyGameCardViewModel? card = Items.FirstOrDefault(i => i.ContentId == contentId);
            if (card != null)
            {
                card.IsRunning = false;
            }
        });
    }

    /// <summary>
    /// On a cache hit, returns without calling the dashboard. Genres that GameHoverText.IsRealGenre
    /// rejects are dropped before the result is cached or returned.
    /// </summary>
    private async Task<IReadOnlyList<string>> GenresOfAsync(int contentId)
    {
        if (_genreCache.TryGetValue(contentId, out IReadOnlyList<string>? cached))
        {
            return cached;
        }

        List<string> genres = (await _dashboard.GetGenresAsync(contentId)).Where(GameHoverText.IsRealGenre).ToList();
        if (genres.Count > 0)
        {
            _genreCache[contentId] = genres;
        }

        return genres;
    }

    /// <summary>
    /// Runs the restore once per instance. The flag is set before the first await, so a second call
    /// made while the first is still loading returns at once.
    /// </summary>
    private async Task RestorePreferencesOnceAsync()
    {
        if (_preferencesLoaded)
        {
            return;
        }

        _preferencesLoaded = true;
        try
        {
            (MyGamesFilter filter, MyGamesSort sort, MyGamesViewMode view) = MyGamesLogic.Parse(await _config.GetAsync(CancellationToken.None));
            MyGamesState arrangement = await _stateService.GetAsync(CancellationToken.None);
            // Set before _restoring, so any change handling for the collection id runs normally.
            // The filter, sort and view settings below are applied under the flag, which keeps
            // PersistPreferences from writing back values that were just read.
            ActiveCollectionId = arrangement.ActiveCollectionId;
            _restoring = true;
            Filter = filter;
            Sort = sort;
            ViewMode = view;
        }
        catch (Exception)
        {
        }
        finally
        {
            _restoring = false;
        }
    }

    [RelayCommand]
    private void ToggleSearch()
    {
        // A second toggle closes the box only when it holds no text. With a search typed, it stays
        // open and the text is kept.
        if (IsSearchOpen && string.IsNullOrWhiteSpace(SearchText))
        {
            IsSearchOpen = false;
            return;
        }

        IsSearchOpen = true;
    }

    [RelayCommand]
    private void CloseSearch()
    {
        SearchText = string.Empty;
        IsSearchOpen = false;
    }

    private void PersistPreferences()
    {
        if (_restoring)
        {
            return;
        }

        // The preferences are built on the calling thread, so the background save writes the
        // values current at this moment. Save errors are swallowed.
        MyGamesPreferences preferences = MyGamesLogic.ToPreferences(Filter, Sort, ViewMode);
        _ = Task.Run(async () =>
        {
            try
            {
                await _config.SaveAsync(preferences, CancellationToken.None);
            }
            catch (Exception)
            {
            }
        });
    }

    [RelayCommand]
    private void SetSort(string mode)
    {
        // Text that is not a MyGamesSort name falls back to Recent. Enum.TryParse also accepts
        // numeric text, such as "2".
        Sort = Enum.TryParse(mode, out MyGamesSort sort) ? sort : MyGamesSort.Recent;
    }

    [RelayCommand]
    private void SetFilter(string mode)
    {
        // Unknown text maps to All.
        MyGamesFilter parsed = Enum.TryParse(mode, out MyGamesFilter filter) ? filter : MyGamesFilter.All;
        IsFilterMenuOpen = false;
        if (ActiveCollectionId != null)
        {
            ActiveCollectionId = null;
            PersistActiveCollection();
            // Leaving a collection for the filter that is already set would not change Filter, so
            // the setter's refresh would not run. For example, when a collection is open while
            // Filter is Installed and the user picks Installed, the list is refiltered explicitly
            // here.
            if (Filter == parsed)
            {
                ApplyFilterAndSort();
                return;
            }
        }

        Filter = parsed;
    }

    [RelayCommand]
    private void SetViewMode(string mode)
    {
        // Unknown text falls back to Grid.
        ViewMode = Enum.TryParse(mode, out MyGamesViewMode view) ? view : MyGamesViewMode.Grid;
    }

    [RelayCommand]
    private void GoHome() => _navigationService.NavigateToHome();

    [RelayCommand]
    private async Task AddExternalGameAsync()
    {
        if (await _externalGames.ShowAsync())
        {
            // The library is reloaded only when the dialog reports that a game was added.
            await InitializeAsync();
        }
    }

    [RelayCommand]
    private void GoDashboard() => _navigationService.NavigateToDashboard();

    [RelayCommand]
    private void OpenDetails(MyGameCardViewModel item)
    {
        if (item == null)
        {
            return;
        }

        int id = item.ContentId;
        // Games with local files open the in-app details page. Anything else opens the content's
        // web page by id.
        if (item.IsInstalled || item.IsDownloaded)
        {
            _navigationService.NavigateToGameDetails(id);
        }
        else
        {
            _navigationService.NavigateToWebPath($"/content/{id}");
        }
    }

    [RelayCommand]
    private void OpenFolder(MyGameCardViewModel item)
    {
        if (item != null)
        {
            _management.OpenFolder(item.Item.ContentFolderPath);
        }
    }

    [RelayCommand]
    private async Task PlayAsync(MyGameCardViewModel item)
    {
        if (item == null || !item.CanPlay)
        {
            return;
        }

        // The card is marked as running only when the launch reports success. OnGameProcessExited
        // clears the flag again.
        if (await _launch.PlayAsync(item.ContentId, item.ContentTitle))
        {
            item.IsRunning = true;
        }
    }

    [RelayCommand]
    private async Task PlayTranslatedAsync(MyGameCardViewModel item)
    {
        if (item == null || !item.CanPlay || !CanPlayTranslated)
        {
            return;
        }

        // The launch result is not used. The card counts as running when the session has taken a
        // content id or reports Active.
        await _launch.PlayTranslatedAsync(item.ContentId, item.ContentTitle);
        if (_translationSessionService.ActiveContentId.HasValue || _translationSessionService.Status == TranslationSessionStatus.Active)
        {
            item.IsRunning = true;
        }
    }
    [RelayCommand]
    private async Task AutoInstallAsync(MyGameCardViewModel item)
    {
        if (item == null || !item.CanAutoInstall)
        {
            return;
        }

        // A download waiting for manual install resumes its existing operation. Otherwise a new
        // install is started from the downloaded files for this content id.
        Common.Results.Result startResult = item.Item.ReadyForManualInstallOperationId is Guid operationId
            ? await _gameLifecycleService.StartInstallAsync(operationId, CancellationToken.None)
            : await _gameLifecycleService.InstallFromDownloadAsync(item.ContentId, null, CancellationToken.None);
        // On failure, the error is shown and the user stays on this page.
        if (startResult.IsFailure)
        {
            _notificationService.ShowInstallError(item.ContentTitle, startResult.Error!.Message);
            return;
        }

        // The downloads page is opened and switched to its installations tab, so the user can
        // follow the install that just started.
        _navigationService.NavigateToDownloads();
        await _downloadsViewModel.ShowInstallationsTabCommand.ExecuteAsync(null);
    }
}
