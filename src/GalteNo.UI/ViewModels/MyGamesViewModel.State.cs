using System.Windows.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using GalteNo.AppServices;
using GalteNo.Domain.Library;
using GalteNo.Installation;
using GalteNo.UI.Services;

namespace GalteNo.UI.ViewModels;

/// <summary>
/// The library page's state that the other pieces share: the services, the tab, filter, sort and
/// view, the counters, and the load that builds each game's facts.
/// </summary>
public sealed partial class MyGamesViewModel
{
    private const string AllYearsText = "همه";

    private readonly ISiteLibraryService _siteLibrary;
    private readonly IDashboardService _dashboard;
    private readonly IAppMessenger _messenger;
    private readonly IInstallCheckDialogService _installCheck;
    private readonly ILibraryFoldersService _libraries;
    private readonly IGameMoveService _move;
    private readonly IGameLocationDialogService _locationDialogs;
    private readonly IMyGamesStateService _stateService;
    private readonly IGameUpdateService _updates;
    private readonly ILibraryService _libraryService;
    private readonly INavigationService _navigationService;
    private readonly IGameLauncher _gameLauncher;
    private readonly INotificationService _notificationService;
    private readonly IGameLifecycleService _gameLifecycleService;
    private readonly ITranslationSessionService _translationSessionService;
    private readonly IGameLaunchActions _launch;
    private readonly ITranslatorFeature _translatorFeature;
    private readonly IPlaySessionService _playSessions;
    private readonly IDownloadManagerService _downloadManager;
    private readonly IInstalledGameStateChecker _stateChecker;
    private readonly IFavoritesService _favorites;
    private readonly IMyGamesPreferencesService _config;
    private readonly IGameManagementActions _management;
    private readonly IExternalGameDialogService _externalGames;
    private readonly IInstallHealthService _health;
    private readonly DownloadsViewModel _downloadsViewModel;

    private bool _restoring;
    private bool _preferencesLoaded;
    /// <summary>
    /// Set once per instance so the account library is asked for only on the first load.
    /// </summary>
    private bool _accountRefreshRequested;
    private bool _updateRefreshRequested;
    private bool _pageActive;
    private bool _liveBusy;
    private DispatcherTimer? _liveTimer;

    /// <summary>The page's Downloads tab.</summary>
    public DownloadsViewModel Downloads => _downloadsViewModel;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsGamesTab), nameof(IsCollectionsTab), nameof(IsDownloadsTab))]
    private LibraryTab _selectedTab;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsAllFilterActive), nameof(IsInstalledFilterActive), nameof(IsDownloadedFilterActive),
        nameof(IsDownloadingFilterActive), nameof(IsFavoritesFilterActive), nameof(IsNeedsUpdateFilterActive),
        nameof(IsNeverPlayedFilterActive), nameof(IsMissingFilterActive), nameof(IsExternalFilterActive),
        nameof(IsHiddenFilterActive), nameof(IsAccountFilterActive), nameof(IsFilterActive), nameof(CurrentFilterLabel))]
    private MyGamesFilter _filter;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsSortRecentActive), nameof(IsSortTitleActive), nameof(IsSortSizeActive),
        nameof(IsSortLastPlayedActive), nameof(IsSortMostPlayedActive), nameof(IsSortInstallDateActive),
        nameof(IsSortReleaseDateActive), nameof(IsSortRecentActivityActive), nameof(CurrentSortLabel))]
    private MyGamesSort _sort = MyGamesSort.RecentActivity;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsListView), nameof(IsGridView))]
    private MyGamesViewMode _viewMode;

    [ObservableProperty] private bool _isFilterMenuOpen;
    [ObservableProperty] private bool _isSortExpanded;
    [ObservableProperty] private bool _isSearchOpen;
    [ObservableProperty] private bool _isSelectionMode;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasSelection))]
    private int _selectedCount;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsBatchIdle))]
    private bool _isBatchRunning;

    [ObservableProperty] private string? _batchStatus;
    [ObservableProperty] private string? _statusMessage;
    [ObservableProperty] private int _allCount;
    [ObservableProperty] private int _installedCount;
    [ObservableProperty] private int _downloadedCount;
    [ObservableProperty] private int _downloadingCount;
    [ObservableProperty] private int _favoritesCount;
    [ObservableProperty] private int _needsUpdateCount;
    [ObservableProperty] private int _neverPlayedCount;
    [ObservableProperty] private int _missingCount;
    [ObservableProperty] private int _accountCount;

    public bool IsGamesTab => SelectedTab == LibraryTab.Games;
    public bool IsCollectionsTab => SelectedTab == LibraryTab.Collections;
    public bool IsDownloadsTab => SelectedTab == LibraryTab.Downloads;

    /// <summary>
    /// Any chosen genre or either year bound counts as a facet filter.
    /// </summary>
    public bool HasFacetFilter => _selectedGenres.Count > 0 || YearFrom.HasValue || YearTo.HasValue;
    public bool HasCollections => _arrangement.Collections.Count > 0;
    public bool HasActiveCollection => ActiveCollectionId is not null;

    /// <summary>The external and hidden filters are offered only while there is something to show.</summary>
    public bool ShowExternalFilter => ExternalCount > 0;
    public bool ShowHiddenFilter => HiddenCount > 0;

    public bool IsSmallCards => CardSize == "Small";
    public bool IsMediumCards => CardSize == "Medium";
    public bool IsLargeCards => CardSize == "Large";
    /// <summary>
    /// Any size other than Small or Large, including an unset one, gives the medium width of 190.
    /// </summary>
    public double CardWidth => CardSize switch { "Small" => 150, "Large" => 240, _ => 190 };
    /// <summary>
    /// Cards are 2:3, so widths 150, 190 and 240 give heights 225, 285 and 360.
    /// </summary>
    public double CardHeight => CardWidth * 1.5;

    public bool HasCustomCover(int contentId) => _arrangement.CustomCovers.ContainsKey(contentId);

    public void ShowTab(LibraryTab tab) => SelectedTab = tab;

    /// <summary>
    /// Loads the library and each game's facts, restores the saved arrangement, then refreshes the
    /// list; the account library and the update check are asked for once in the background.
    /// </summary>
    public async Task InitializeAsync()
    {
        // Loaded first because the facts below read the hidden ids from it.
        _arrangement = await _stateService.GetAsync();
        var items = await _libraryService.GetLibraryAsync();
        var downloads = await _downloadManager.GetAllAsync();
        var operations = await _gameLifecycleService.GetOperationsAsync();
        var latest = await _updates.GetCachedLatestAsync(items.Select(i => i.ContentId));
        var running = _playSessions.GetRunningContentIds();
        // Only Active and Queued downloads count as downloading.
        var downloading = downloads.Where(t => t.Status is "Active" or "Queued").Select(t => t.ContentId).ToHashSet();
        var installing = operations.Where(o => MyGamesLogic.IsInstallingState(o.State)).Select(o => o.ContentId).ToHashSet();

        var all = new List<GameCard>();
        foreach (var item in items)
        {
            // Games are processed one at a time, with a playtime query and, for installed games,
            // an executable check for each.
            var played = await _playSessions.GetGamePlaytimeAsync(item.ContentId);
            var installed = item.InstalledGame;
            // Only installed games are checked; a failed check marks the executable as missing.
            var executableMissing = installed is not null && (await _stateChecker.CheckAsync(installed)).IsFailure;
            // Installed version, source box title and downloaded box titles are all compared with
            // the cached latest; null values are dropped.
            var update = UpdateAwareness.Evaluate(
                new[] { installed?.InstalledVersion, installed?.SourceBoxTitle }.Concat(item.DownloadedBoxTitles ?? [])
                    .OfType<string>(),
                latest.GetValueOrDefault(item.ContentId));
            // Arguments are positional and must follow GameFacts' parameter order. Last played
            // prefers the session record over the installed game's.
            var facts = new GameFacts(
                item.ContentId,
                item.ContentTitle,
                running.Contains(item.ContentId),
                installed is not null,
                executableMissing,
                installing.Contains(item.ContentId),
                item.ReadyForManualInstallOperationId.HasValue,
                item.CompletedPartsCount > 0,
                downloading.Contains(item.ContentId),
                item.IsFavorite,
                item.TotalSizeBytes,
                item.LastDownloadedAtUtc,
                played.LastStartedAtUtc ?? installed?.LastPlayedAtUtc,
                played.TotalSeconds,
                installed?.IsExternal ?? false,
                item.EnglishTitle ?? item.PersianTitle,
                _arrangement.HiddenIds.Contains(item.ContentId),
                update.Available,
                installed?.InstalledAtUtc,
                item.ReleaseYear,
                _siteLibrary.Contains(item.ContentId),
                await GenresOfAsync(item.ContentId));
            all.Add(new GameCard(item, facts));
        }

        // Replaced before the preferences, chips, collections and filter steps below, which read
        // it.
        _all = all;
        await RestorePreferencesOnceAsync();
        CardSize = _arrangement.CardSize;
        RebuildGenreChips();
        RebuildCollections();
        ApplyFilterAndSort();

        if (!_accountRefreshRequested)
        {
            // The flag is set before the call, so a load that starts again meanwhile does not
            // request the account library a second time.
            _accountRefreshRequested = true;
            _ = RefreshAccountLibraryAsync();
        }

        if (!_updateRefreshRequested)
        {
            _updateRefreshRequested = true;
            // Only installed or downloaded games are checked for updates; the ids are listed
            // before Task.Run so the background work never enumerates _all.
            var ids = _all.Where(c => c.Facts.IsInstalled || c.Facts.IsDownloaded).Select(c => c.Facts.ContentId).ToList();
            _ = Task.Run(() => RefreshUpdatesInBackgroundAsync(ids));
        }
    }
}
