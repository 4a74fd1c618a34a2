/*
 * Shows one dashboard section's full game list, narrowed on the client by search words and an
 * installed-state filter. OpenAsync resets the state, awaits the dashboard's full list and stores
 * it in _all. Reapply filters _all into _shown and refills Visible from the start. Visible then
 * grows in batches through LoadMore, and HasMore reports whether any filtered cards remain.
 * Changes to SearchText or Filter rerun Reapply. A ticket counter makes a newer OpenAsync call win
 * over an older load that is still in flight.
 */
using System.Collections.ObjectModel;
using System.Linq;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using GalteNo.AppServices;

namespace GalteNo.UI.ViewModels;

/// <summary>
/// View model for the full list of one dashboard section ("see all"): a
/// search box and an installed-state filter narrow the loaded list
/// client-side and re-render it with a count.
/// </summary>
public sealed partial class DashboardListViewModel : ObservableObject
{
    /// <summary>
    /// Number of cards that each LoadMore call appends to Visible.
    /// </summary>
    private const int Batch = 30;
    /// <summary>
    /// _all holds the loaded list, and _shown holds its filtered subset; Visible always holds a
    /// leading slice of _shown.
    /// </summary>
    private IReadOnlyList<DashboardGameCardViewModel> _all = [];
    private IReadOnlyList<DashboardGameCardViewModel> _shown = [];
    private readonly DashboardViewModel _dashboard;
    /// <summary>
    /// Incremented on every OpenAsync call; a load applies its results only while its ticket still
    /// equals this value.
    /// </summary>
    private int _opened;

    public DashboardListViewModel(DashboardViewModel dashboard)
    {
        _dashboard = dashboard;
    }

    public ObservableCollection<DashboardGameCardViewModel> Visible { get; } = [];

    [ObservableProperty]
    private string _title = string.Empty;

    [ObservableProperty]
    private bool _isLoading;

    [ObservableProperty]
    private bool _isEmpty;

    [ObservableProperty]
    private string _countText = string.Empty;

    [ObservableProperty]
    private string _emptyText = string.Empty;

    [ObservableProperty]
    private string _searchText = string.Empty;

    [ObservableProperty]
    private bool _isFilterMenuOpen;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsFilterActive))]
    [NotifyPropertyChangedFor(nameof(CurrentFilterLabel))]
    [NotifyPropertyChangedFor(nameof(IsAllFilterActive))]
    [NotifyPropertyChangedFor(nameof(IsInstalledFilterActive))]
    [NotifyPropertyChangedFor(nameof(IsNotInstalledFilterActive))]
    [NotifyPropertyChangedFor(nameof(IsDownloadedFilterActive))]
    [NotifyPropertyChangedFor(nameof(IsNeverPlayedFilterActive))]
    private string _filter = "All";

    /// <summary>True once the user picks something other than the default
    /// "All".</summary>
    public bool IsFilterActive => Filter != "All";

    public string CurrentFilterLabel => Filter switch
    {
        "Installed" => "نصب‌شده",
        "NotInstalled" => "نصب‌نشده",
        "Downloaded" => "دانلودشده",
        "NeverPlayed" => "اجرانشده",
        _ => string.Empty,
    };

    public bool IsAllFilterActive => Filter == "All";

    public bool IsInstalledFilterActive => Filter == "Installed";

    public bool IsNotInstalledFilterActive => Filter == "NotInstalled";

    public bool IsDownloadedFilterActive => Filter == "Downloaded";

    public bool IsNeverPlayedFilterActive => Filter == "NeverPlayed";

    /// <summary>Loads the full list of one section; a later call supersedes
    /// an earlier one that is still loading.</summary>
    public async Task OpenAsync(string key)
    {
        // If A is opened (ticket 1) and then B is opened (ticket 2), A's results arrive with 1 !=
        // 2 and are dropped.
        int ticket = ++_opened;
        Title = DashboardViewModel.ListTitle(key);
        Visible.Clear();
        _all = [];
        _shown = [];
        IsEmpty = false;
        IsLoading = true;
        CountText = string.Empty;

        // Writing the backing fields directly skips the generated setters, so the change hooks do
        // not rerun Reapply on the stale list. That is also why the dependent filter flags below
        // must be raised by hand.
        SetCurrentValue(ref _searchText, string.Empty, nameof(SearchText));
        SetCurrentValue(ref _filter, "All", nameof(Filter));
        OnPropertyChanged(nameof(IsFilterActive));
        OnPropertyChanged(nameof(CurrentFilterLabel));
        OnPropertyChanged(nameof(IsAllFilterActive));
        OnPropertyChanged(nameof(IsInstalledFilterActive));
        OnPropertyChanged(nameof(IsNotInstalledFilterActive));
        OnPropertyChanged(nameof(IsDownloadedFilterActive));
        OnPropertyChanged(nameof(IsNeverPlayedFilterActive));
        try
        {
            IReadOnlyList<DashboardGameCardViewModel> all = await _dashboard
                .LoadFullListAsync(key)
                .ConfigureAwait(true);
            if (ticket != _opened)
            {
                return;
            }

            _all = all;
            Reapply();
        }
        catch (Exception exception) when (exception is not OperationCanceledException)
        {
            // Only the exception's type name is traced.
            System.Diagnostics.Trace.TraceWarning(
                "Dashboard list could not be read: " + exception.GetType().Name);
            EmptyText = "بارگذاری فهرست انجام نشد.";
            // A superseded load leaves IsEmpty false instead of showing its error over the newer
            // load.
            IsEmpty = ticket == _opened;
        }
        finally
        {
            // Only the current load clears the spinner, so a stale load that finishes late cannot
            // hide a newer load's indicator.
            if (ticket == _opened)
            {
                IsLoading = false;
            }
        }
    }

    private void SetCurrentValue<T>(ref T field, T value, string name)
    {
        if (!EqualityComparer<T>.Default.Equals(field, value))
        {
            field = value;
            OnPropertyChanged(name);
        }
    }

    /// <summary>Apply search + filter over the loaded list (client-side)
    /// and re-render.</summary>
    private void Reapply()
    {
        // During OpenAsync, IsLoading is still true here, so an empty result still sets the empty
        // text. Later search or filter edits on an empty list do nothing.
        if (_all.Count == 0 && !IsLoading)
        {
            return;
        }

        // For example, "  Ali  ك " normalizes to "ali ک", giving the words ["ali", "ک"]. A card
        // passes only if every word is a substring of its normalized titles. An empty search
        // yields no words, so every card passes.
        string[] words = Normalize(SearchText)
            .Split(' ', StringSplitOptions.RemoveEmptyEntries);
        _shown = [.. _all
            .Where(card => Matches(card, Filter))
            .Where(card =>
            {
                string text = Normalize(
                    $"{card.Game.Title} {card.Game.OriginalTitle} {card.Game.PersianName}");
                return words.All(text.Contains);
            })];
        // The list restarts from the first batch after each re-filter.
        Visible.Clear();
        LoadMore();
        IsEmpty = _shown.Count == 0;
        EmptyText = _all.Count == 0
            ? "بازی‌ای در این فهرست نیست."
            : "بازی‌ای با این جست‌وجو و فیلتر پیدا نشد.";
        // For example, 12 of 40 cards gives "12 از 40 بازی", and 40 of 40 gives "40 بازی";
        // PersianFormat.Digits then converts the digits.
        CountText = _all.Count == 0
            ? string.Empty
            : Common.Formatting.PersianFormat.Digits(
                _shown.Count == _all.Count
                    ? $"{_all.Count} بازی"
                    : $"{_shown.Count} از {_all.Count} بازی");
    }

    /// <summary>
    /// Whether a card passes the filter: installed, not installed, downloaded but not installed,
    /// or never played (under a minute counts as not played). "All" and unknown values pass every card.
    /// </summary>
    private static bool Matches(DashboardGameCardViewModel card, string filter) => filter switch
    {
        "Installed" => card.Game.IsInstalled,
        "NotInstalled" => !card.Game.IsInstalled,
        "Downloaded" => !card.Game.IsInstalled && card.Game.AddedAtUtc.HasValue,
        "NeverPlayed" => card.Game.TotalPlayed < TimeSpan.FromMinutes(1),
        _ => true,
    };

    private static string Normalize(string text)
    {
        // Maps the Arabic yeh and kaf to their Persian forms, lowercases invariantly and collapses
        // whitespace runs into single spaces; null becomes empty.
        return string.Join(
            ' ',
            (text ?? string.Empty)
                .Replace('ي', 'ی')
                .Replace('ك', 'ک')
                .ToLowerInvariant()
                .Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries));
    }

    partial void OnSearchTextChanged(string value) => Reapply();

    partial void OnFilterChanged(string value) => Reapply();

    public bool HasMore => Visible.Count < _shown.Count;

    public void LoadMore()
    {
        // With 75 cards shown and 60 visible, this skips 60 and adds the remaining 15.
        foreach (DashboardGameCardViewModel card in _shown.Skip(Visible.Count).Take(Batch))
        {
            Visible.Add(card);
        }
    }

    [RelayCommand]
    private void ToggleFilterMenu()
    {
        IsFilterMenuOpen = !IsFilterMenuOpen;
    }

    [RelayCommand]
    private void SetFilter(string filter)
    {
        // A null or empty parameter falls back to "All". Setting Filter triggers Reapply through
        // OnFilterChanged.
        Filter = string.IsNullOrEmpty(filter) ? "All" : filter;
        IsFilterMenuOpen = false;
    }

    [RelayCommand]
    private void ClearSearch() => SearchText = string.Empty;
}
