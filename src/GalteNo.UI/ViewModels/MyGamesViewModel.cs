/*
 * Backs a page that lists the user's games and manages the collections, health items, genre chips
 * and year choices shown alongside them. It also holds state for a game picker and a bulk
 * collection chooser, and commands for filtering, sorting, searching, opening, playing and
 * installing games. The constructor stores the injected services and subscribes to
 * download-completed, favorite-changed, play-session and site-library change notices, each of
 * which calls InitializeAsync to rebuild the page. Translator and translation-session events
 * refresh button text and visibility flags, and process-exit events clear a card's running flag. A
 * shared _restoring flag lets code write filter, sort, view and year values without triggering
 * ApplyFilterAndSort or a preference save.
 */
using System;
using System.Collections.ObjectModel;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using GalteNo.AppServices;
using GalteNo.AppServices.Messages;
using GalteNo.Common.Results;
using GalteNo.Domain.Library;
using GalteNo.Installation;
using GalteNo.UI.Services;

namespace GalteNo.UI.ViewModels;

public sealed partial class MyGamesViewModel : ObservableObject
{
    /// <summary>
    /// Genre lists per content id, filled by GenresOfAsync. Only non-empty lists are stored, so a
    /// game with no real genres is fetched again on every call.
    /// </summary>
    private readonly System.Collections.Generic.Dictionary<int, System.Collections.Generic.IReadOnlyList<string>> _genreCache =
        new System.Collections.Generic.Dictionary<int, System.Collections.Generic.IReadOnlyList<string>>();
    /// <summary>
    /// Genres the user has switched on. RebuildGenreChips trims this to the genres still shown as
    /// chips, so a genre that leaves the top 30 is silently deselected.
    /// </summary>
    private readonly System.Collections.Generic.HashSet<string> _selectedGenres = new System.Collections.Generic.HashSet<string>();
    public ObservableCollection<CollectionChipViewModel> Collections { get; } = new ObservableCollection<CollectionChipViewModel>();
    public ObservableCollection<HealthItemViewModel> HealthItems { get; } = new ObservableCollection<HealthItemViewModel>();
    public ObservableCollection<MyGameCardViewModel> Items { get; } = new ObservableCollection<MyGameCardViewModel>();
    public ObservableCollection<FacetChipViewModel> GenreChips { get; } = new ObservableCollection<FacetChipViewModel>();
    public ObservableCollection<string> YearChoices { get; } = new ObservableCollection<string>();
    private readonly System.Collections.Generic.HashSet<int> _selectedIds = new System.Collections.Generic.HashSet<int>();
    /// <summary>
    /// The full, unfiltered card list. Genre chips and year choices are built from this rather than
    /// from Items, so switching on a facet does not shrink the choices.
    /// </summary>
    private List<GameCard> _all = new List<GameCard>();
    private MyGamesState _arrangement = MyGamesState.Empty;
    private Dictionary<int, GameProgress> _progress = new Dictionary<int, GameProgress>();
    [ObservableProperty] private string _searchText = string.Empty;
    [ObservableProperty] private string _newCollectionName = string.Empty;
    /// <summary>
    /// A change to CardSize also raises change notices for the five derived layout properties
    /// listed, so width, height and the size flags update together.
    /// </summary>
    [ObservableProperty] [NotifyPropertyChangedFor(nameof(CardWidth), nameof(CardHeight), nameof(IsSmallCards), nameof(IsMediumCards), nameof(IsLargeCards))] private string _cardSize = "Medium";
    /// <summary>
    /// Non-numeric text such as this default makes int.TryParse fail, so YearFrom and YearTo read
    /// as null until a numeric year is chosen.
    /// </summary>
    [ObservableProperty] private string _yearFromText = "همه";
    [ObservableProperty] private string _yearToText = "همه";

    public ObservableCollection<CollectionCardViewModel> CollectionCards { get; } = new ObservableCollection<CollectionCardViewModel>();
    [ObservableProperty] private string _pickerTitle = string.Empty;
    [ObservableProperty] private string _pickerName = string.Empty;
    [ObservableProperty] private string _pickerSearch = string.Empty;
    public ObservableCollection<PickerGameViewModel> PickerGames { get; } = new ObservableCollection<PickerGameViewModel>();
    /// <summary>
    /// Content ids currently ticked in the game picker.
    /// </summary>
    private readonly System.Collections.Generic.HashSet<int> _pickerChecked = new System.Collections.Generic.HashSet<int>();
    private System.Collections.Generic.HashSet<int> _pickerExcluded = new System.Collections.Generic.HashSet<int>();
    public ObservableCollection<CollectionPickViewModel> BulkCollectionOptions { get; } = new ObservableCollection<CollectionPickViewModel>();
    public MyGamesViewModel(ILibraryService libraryService, INavigationService navigationService, IAppMessenger messenger,
        IGameLauncher gameLauncher, INotificationService notificationService, IGameLifecycleService gameLifecycleService,
        ITranslationSessionService translationSessionService, IGameLaunchActions launch,
        ITranslatorFeature translatorFeature,
        IPlaySessionService playSessions,
        IDownloadManagerService downloadManager, IInstalledGameStateChecker stateChecker, IFavoritesService favorites,
        IMyGamesPreferencesService config, IGameManagementActions management,
        IExternalGameDialogService externalGames, IInstallHealthService health,
        IMyGamesStateService stateService, IGameUpdateService updates,
        ILibraryFoldersService libraries,
        IGameMoveService move,
        IGameLocationDialogService locationDialogs,
        IInstallCheckDialogService installCheck,
        DownloadsViewModel downloadsViewModel, ISiteLibraryService siteLibrary, IDashboardService dashboard)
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
        // Each of these messages starts a full reload. The returned task is discarded, so the
        // handler does not wait for the reload to finish.
        messenger.Subscribe<DownloadCompletedMessage>(this, message => _ = InitializeAsync());
        messenger.Subscribe<FavoriteChangedMessage>(this, message => _ = InitializeAsync());
        messenger.Subscribe<PlaySessionChangedMessage>(this, message => _ = InitializeAsync());
        // محتوای سایت تغییر کند، همین صفحه با داده‌ی به‌روز بازسازی می‌شود.
        _siteLibrary.Changed += (_, _) => Application.Current?.Dispatcher.InvokeAsync(() => InitializeAsync());
        // Only the content id from the exit event is used. OnGameProcessExited finds the matching
        // card and clears its running flag.
        _gameLauncher.ProcessExited += (_, args) => OnGameProcessExited(args.ContentId);
    }

    public bool HasSelection => SelectedCount > 0;
    public bool IsBatchIdle => !IsBatchRunning;
    public bool HasHealthItems => HealthItems.Count > 0;
    // «همه» تنها وقتی انتخاب‌شده است که فیلتر روشن دیگری نباشد و گردآوری‌ای فعال نباشد.
    public bool IsAllFilterActive => ActiveCollectionId == null && Filter == MyGamesFilter.All;
    /// <summary>
    /// Each filter flag is true only when no collection is active and Filter matches. Selecting a
    /// collection therefore turns off every filter highlight at once.
    /// </summary>
    public bool IsInstalledFilterActive => ActiveCollectionId == null && Filter == MyGamesFilter.Installed;
    public bool IsDownloadedFilterActive => ActiveCollectionId == null && Filter == MyGamesFilter.Downloaded;
    public bool IsDownloadingFilterActive => ActiveCollectionId == null && Filter == MyGamesFilter.Downloading;
    public bool IsFavoritesFilterActive => ActiveCollectionId == null && Filter == MyGamesFilter.Favorites;
    public bool IsNeedsUpdateFilterActive => ActiveCollectionId == null && Filter == MyGamesFilter.NeedsUpdate;
    public bool IsNeverPlayedFilterActive => ActiveCollectionId == null && Filter == MyGamesFilter.NeverPlayed;
    public bool IsMissingFilterActive => ActiveCollectionId == null && Filter == MyGamesFilter.Missing;
    public bool IsExternalFilterActive => ActiveCollectionId == null && Filter == MyGamesFilter.External;
    public bool IsHiddenFilterActive => ActiveCollectionId == null && Filter == MyGamesFilter.Hidden;
    public bool IsAccountFilterActive => ActiveCollectionId == null && Filter == MyGamesFilter.Account;
    /// <summary>
    /// False when no collection is active, or when the active id is not found in the current
    /// arrangement. Otherwise it reports that collection's IsManual value.
    /// </summary>
    public bool ActiveCollectionIsManual
        => _arrangement.Collections.FirstOrDefault(c => c.Id == ActiveCollectionId)?.IsManual ?? false;
    public bool IsSortInstallDateActive => Sort == MyGamesSort.InstallDate;
    public bool IsSortReleaseDateActive => Sort == MyGamesSort.ReleaseDate;
    public bool IsSortRecentActivityActive => Sort == MyGamesSort.RecentlyActive;
    public bool IsListView => ViewMode == MyGamesViewMode.List;
    // نمای شبکه‌ای خودش «همان نمای پیش‌فرض» است.
    public bool IsGridView => ViewMode == MyGamesViewMode.Grid;
    /// <summary>
    /// Counts the status filter and facet filters only. An active collection on its own with Filter
    /// at All does not make this true.
    /// </summary>
    public bool IsFilterActive => Filter != MyGamesFilter.All || HasFacetFilter;

    /// <summary>
    /// برچسب فارسیِ گزینه‌ی فیلتر فعال.
    /// </summary>
    public string CurrentFilterLabel => Filter switch
    {
        MyGamesFilter.Installed => "نصب‌شده",
        MyGamesFilter.Downloaded => "دانلودشده (نصب‌نشده)",
        MyGamesFilter.Downloading => "در حال دانلود",
        MyGamesFilter.Favorites => "علاقه‌مندی‌ها",
        MyGamesFilter.NeedsUpdate => "نیازمند به‌روزرسانی",
        MyGamesFilter.NeverPlayed => "هنوز اجرا نشده",
        MyGamesFilter.Missing => "فایل گم‌شده",
        MyGamesFilter.External => "خارجی",
        MyGamesFilter.Hidden => "مخفی",
        MyGamesFilter.Account => "کتابخانه‌ی حساب",
        _ => string.Empty,
    };
    /// <summary>
    /// RecentlyAdded and any value not listed fall through to the default label.
    /// </summary>
    public string CurrentSortLabel => Sort switch
    {
        MyGamesSort.LastPlayed => "آخرین اجرا",
        MyGamesSort.MostPlayed => "بیشترین زمان بازی",
        MyGamesSort.Title => "نام",
        MyGamesSort.InstallSize => "حجم",
        MyGamesSort.InstallDate => "تاریخ نصب",
        MyGamesSort.ReleaseDate => "سال انتشار",
        MyGamesSort.RecentlyActive => "آخرین فعالیت",
        _ => "جدیدترین",
    };

    public bool HasGenreChips => GenreChips.Count > 0;
    /// <summary>
    /// For example, "2015" gives 2015, while the all-years text or an empty string gives null.
    /// YearTo reads YearToText the same way.
    /// </summary>
    private int? YearFrom => int.TryParse(YearFromText, out int from) ? from : (int?)null;
    private int? YearTo => int.TryParse(YearToText, out int to) ? to : (int?)null;
    /// <summary>
    /// Raises the facet-related notices first, then re-filters the visible list unless a restore is
    /// in progress.
    /// </summary>
    private void FacetsChanged()
    {
        OnPropertyChanged(nameof(HasFacetFilter));
        OnPropertyChanged(nameof(IsFilterActive));
        if (!_restoring) ApplyFilterAndSort();
    }

    /// <summary>
    /// چیپ‌های ژانر را از روی مجموعه‌ی کامل بازی‌های کتابخانه می‌سازد — نه نمایش فعلی — تا با
    /// روشن‌شدن یک ژانر، بقیه حذف نشوند و بتوان چند ژانر را هم‌زمان انتخاب کرد.
    /// </summary>
    private void RebuildGenreChips()
    {
        // Counts each genre across every game in _all, orders by count descending with ties broken
        // by name in the current culture, and keeps 30. For example, Action in 12 games and RPG in
        // 5 puts Action first.
        var genreGroups = _all.Where(i => i.Genres is not null).SelectMany(i => i.Genres).GroupBy(g => g)
            .OrderByDescending(g => g.Count()).ThenBy(g => g.Key, StringComparer.CurrentCulture).Take(30).ToList();
        // Drops selections for genres that are no longer among the chips, before the chips are
        // rebuilt with their on/off state.
        _selectedGenres.IntersectWith(genreGroups.Select(g => g.Key));
        GenreChips.Clear();
        foreach (var group in genreGroups)
            GenreChips.Add(new FacetChipViewModel(group.Key, group.Count(), _selectedGenres.Contains(group.Key), OnGenreChipChanged));
        // Keeps only positive years, removes repeats and sorts newest first. For example, 2015,
        // 2019, 2015 and 0 become 2019, 2015.
        var years = _all.Where(i => i.ReleaseYear is > 0).Select(i => i.ReleaseYear!.Value)
            .Distinct().OrderByDescending(y => y).ToList();
        // The old year texts are kept if they are still among the new choices, otherwise reset to
        // all years. _restoring stops these writes from re-filtering one by one.
        string fromBefore = YearFromText, toBefore = YearToText;
        _restoring = true;
        YearChoices.Clear();
        YearChoices.Add(AllYearsText);
        foreach (int y in years) YearChoices.Add(y.ToString(CultureInfo.InvariantCulture));
        YearFromText = YearChoices.Contains(fromBefore) ? fromBefore : AllYearsText;
        YearToText = YearChoices.Contains(toBefore) ? toBefore : AllYearsText;
        _restoring = false;
        // Raised after the rebuild, because the chip set and year bounds may have changed.
        OnPropertyChanged(nameof(HasGenreChips));
        OnPropertyChanged(nameof(HasFacetFilter));
        OnPropertyChanged(nameof(IsFilterActive));
    }

    private void OnGenreChipChanged(FacetChipViewModel chip)
    {
        // Keeps _selectedGenres in step with the chip's state, then re-applies the facets.
        if (chip.IsOn) _selectedGenres.Add(chip.Value); else _selectedGenres.Remove(chip.Value);
        FacetsChanged();
    }

    [RelayCommand]
    private void ClearFacets()
    {
        // The year texts are reset under _restoring so that the single FacetsChanged call at the
        // end does the only re-filter.
        _selectedGenres.Clear();
        foreach (var chip in GenreChips) chip.IsOn = false;
        _restoring = true;
        YearFromText = AllYearsText;
        YearToText = AllYearsText;
        _restoring = false;
        FacetsChanged();
    }

    [RelayCommand]
    private void ToggleFilterMenu() => IsFilterMenuOpen = !IsFilterMenuOpen;

    [RelayCommand]
    private void ToggleSortExpanded() => IsSortExpanded = !IsSortExpanded;
    public bool IsSortRecentActive => Sort == MyGamesSort.RecentlyAdded;
    public bool IsSortTitleActive => Sort == MyGamesSort.Title;
    public bool IsSortSizeActive => Sort == MyGamesSort.InstallSize;
    public bool IsSortLastPlayedActive => Sort == MyGamesSort.LastPlayed;
    public bool IsSortMostPlayedActive => Sort == MyGamesSort.MostPlayed;
    /// <summary>
    /// The button text follows the translation session's status. Any status not listed shows the
    /// plain label.
    /// </summary>
    public string TranslatedPlayButtonText => _translationSessionService.Status switch
    {
        TranslationSessionStatus.Preparing => "در حال آماده‌سازی…",
        TranslationSessionStatus.Starting => "در حال اجرای بازی…",
        TranslationSessionStatus.ReadyForTranslation => "منتظر انتخاب شما…",
        TranslationSessionStatus.Active => "فارسی فعال است",
        TranslationSessionStatus.Failed => "اجرای فارسی (خطا)",
        _ => "اجرای فارسی",
    };

    public bool CanPlayTranslated => _launch.CanPlayTranslated;
    public bool IsTranslatorEnabled => _translatorFeature.IsEnabled;
    /// <summary>
    /// The updates run through the application dispatcher. Nothing happens when Application.Current
    /// is null.
    /// </summary>
    private void OnTranslatorSwitched(object? sender, System.EventArgs e)
        => Application.Current?.Dispatcher.InvokeAsync(() =>
        {
            OnPropertyChanged(nameof(IsTranslatorEnabled));
            OnPropertyChanged(nameof(CanPlayTranslated));
            foreach (var item in Items)
                item.RefreshTranslatorVisibility();
        });
    /// <summary>
    /// Unlike OnTranslatorSwitched, this raises its notices on whatever thread invoked the event.
    /// </summary>
    private void OnTranslationStatusChanged(object? sender, TranslationSessionStatus status)
    {
        OnPropertyChanged(nameof(TranslatedPlayButtonText));
        OnPropertyChanged(nameof(CanPlayTranslated));
    }

    private void OnGameProcessExited(int contentId)
    {
        // Dispatcher.Invoke blocks the caller until the UI update is done. Only the first card
        // with the matching content id is updated.
        Application.Current?.Dispatcher.Invoke(() =>
        {
            var item = Items.FirstOrDefault(i => i.ContentId == contentId);
            if (item is not null)
            {
                item.IsRunning = false;
            }
        });
    }

    /// <summary>
    /// Keeps only genres that GameHoverText.IsRealGenre accepts. ConfigureAwait(true) resumes on
    /// the captured context before the cache is written.
    /// </summary>
    private async Task<System.Collections.Generic.IReadOnlyList<string>> GenresOfAsync(int contentId)
    {
      if (_genreCache.TryGetValue(contentId, out var cached)) return cached;
      var genres = (await _dashboard.GetGenresAsync(contentId, default).ConfigureAwait(true))
          .Where(GameHoverText.IsRealGenre)
          .ToList();
      if (genres.Count > 0) _genreCache[contentId] = genres;
      return genres;
    }

    // ترجیحاتِ ذخیره‌شده را فقط یک بار اعمال می‌کند.
    private async Task RestorePreferencesOnceAsync()
    {
        // The flag is set before any await, so a second call made during loading returns at once.
        // A load that throws is not retried.
        if (_preferencesLoaded) return;
        _preferencesLoaded = true;
        try
        {
            // If either read throws, the remaining assignments are skipped and the current values
            // stay. The finally block always clears _restoring.
            var (filter, sort, view) = MyGamesLogic.Parse(await _config.GetAsync().ConfigureAwait(true));
            var state = await _stateService.GetAsync().ConfigureAwait(true);
            // This is assigned before _restoring is raised, so only Filter, Sort and ViewMode are
            // written under the suppression flag.
            ActiveCollectionId = state.ActiveCollectionId;
            _restoring = true;
            Filter = filter;
            Sort = sort;
            ViewMode = view;
        }
        catch (Exception) { }
        finally { _restoring = false; }
    }

    [RelayCommand]
    private void ToggleSearch()
    {
        // با خالی‌بودن متن، دکمه همچون دکمه‌ای دوحالته رفتار می‌کند تا کاربر همیشه بتواند نوار را ببندد.
        if (IsSearchOpen && string.IsNullOrWhiteSpace(SearchText)) { IsSearchOpen = false; return; }
        IsSearchOpen = true;
    }

    [RelayCommand]
    private void CloseSearch()
    {
        // Clears the text first, so the page is no longer filtered by search once the bar closes.
        SearchText = string.Empty;
        IsSearchOpen = false;
    }

    private void PersistPreferences()
    {
        // Skipped during restores, so loading saved preferences does not write them straight back.
        if (_restoring) return;
        var preferences = MyGamesLogic.ToPreferences(Filter, Sort, ViewMode);
        // The save runs on the thread pool and its errors are ignored. The preferences are built
        // before the task starts, so later changes do not alter this save.
        _ = Task.Run(async () =>
        {
            try { await _config.SaveAsync(preferences); }
            catch (Exception) { }
        });
    }

    [RelayCommand]
    private void SetSort(string? mode)
    {
        // A null or unrecognised mode name falls back to RecentlyAdded.
        Sort = Enum.TryParse(mode, out MyGamesSort value) ? value : MyGamesSort.RecentlyAdded;
    }

    [RelayCommand]
    private void SetFilter(string? mode)
    {
        // A null or unrecognised name falls back to All.
        MyGamesFilter parsed = Enum.TryParse(mode, out MyGamesFilter value) ? value : MyGamesFilter.All;
        IsFilterMenuOpen = false;
        // Choosing a filter leaves any active collection and persists that. When Filter already
        // equals the choice it does not change, so the list is re-filtered explicitly here.
        if (ActiveCollectionId != null)
        {
            ActiveCollectionId = null;
            PersistActiveCollection();
            if (Filter == parsed) ApplyFilterAndSort();
        }
        Filter = parsed;
    }

    [RelayCommand]
    private void SetViewMode(string? mode)
    {
        // A null or unrecognised mode name falls back to the grid view.
        ViewMode = Enum.TryParse(mode, out MyGamesViewMode value) ? value : MyGamesViewMode.Grid;
    }

    [RelayCommand]
    private void GoHome() => _navigationService.NavigateToHome();

    [RelayCommand]
    private async Task AddExternalGameAsync()
    {
        // Reloads only when the dialog reports that it added a game.
        if (await _externalGames.ShowAsync()) await InitializeAsync();
    }

    [RelayCommand]
    private void GoDashboard() => _navigationService.NavigateToDashboard();

    [RelayCommand]
    private void OpenDetails(MyGameCardViewModel? item)
    {
        if (item is null)
        {
            return;
        }

        // Installed or downloaded games open the local details page. Any other game opens its site
        // page by content id.
        if (item.IsInstalled || item.IsDownloaded)
        {
            _navigationService.NavigateToGameDetails(item.ContentId);
            return;
        }

        _navigationService.NavigateToWebPath($"/content/{item.ContentId}");
    }

    /// <summary>
    /// پوشه‌ی بازی را باز می‌کند.
    /// </summary>
    [RelayCommand]
    private void OpenFolder(MyGameCardViewModel? item)
    {
        // Does nothing for a null card.
        if (item is not null) _management.OpenFolder(item.Item.ContentFolderPath);
    }

    [RelayCommand]
    private async Task PlayAsync(MyGameCardViewModel? item)
    {
        // The running flag is set only when the launch action reports success.
        if (item is not null && item.CanPlay && await _launch.PlayAsync(item.ContentId, item.ContentTitle))
        {
            item.IsRunning = true;
        }
    }

    [RelayCommand]
    private async Task PlayTranslatedAsync(MyGameCardViewModel? item)
    {
        if (item is not null && item.CanPlay && CanPlayTranslated)
        {
            await _launch.PlayTranslatedAsync(item.ContentId, item.ContentTitle);
            // Checked after the launch completes. The card is marked running if the session has
            // any active content id or its status is Active.
            if (_translationSessionService.ActiveContentId.HasValue || _translationSessionService.Status == TranslationSessionStatus.Active)
            {
                item.IsRunning = true;
            }
        }
    }
    [RelayCommand]
    private async Task AutoInstallAsync(MyGameCardViewModel? item)
    {
        if (item is null || !item.CanAutoInstall)
        {
            return;
        }

        // A card with a pending manual-install operation id starts that operation. Otherwise the
        // install is made from the downloaded files by content id.
        Result result = item.Item.ReadyForManualInstallOperationId is { } readyForManualId
            ? await _gameLifecycleService.StartInstallAsync(readyForManualId)
            : await _gameLifecycleService.InstallFromDownloadAsync(item.ContentId).ConfigureAwait(true);
        // On failure the error is shown and the user stays on this page. On success the downloads
        // page opens on its installations tab.
        if (result.IsFailure)
        {
            _notificationService.ShowInstallError(item.ContentTitle, result.Error.Message);
            return;
        }

        _navigationService.NavigateToDownloads();
        await _downloadsViewModel.ShowInstallationsTabCommand.ExecuteAsync(null);
    }
}
