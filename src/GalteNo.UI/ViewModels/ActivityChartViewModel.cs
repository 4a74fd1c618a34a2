/*
 * Holds the state an activity chart view binds to: the chosen time range and drawing mode, the bar
 * items, summary texts, top games, and an optional selected bucket with its games. Each generated
 * property setter also raises change notifications for the boolean flags derived from it, so views
 * can bind toggles to IsWeek or IsLine directly. Range and bucket selection commands are assigned
 * from outside through settable properties, while clearing the selection and switching mode are
 * handled here.
 */
using System.Collections.Generic;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using GalteNo.UI.Views.Controls;

namespace GalteNo.UI.ViewModels;

public sealed partial class ActivityChartViewModel : ObservableObject
{
    /// <summary>
    /// Changing Range also notifies the four Is* range flags, since each is computed from Range and
    /// bindings to them would otherwise show stale values.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsToday))]
    [NotifyPropertyChangedFor(nameof(IsWeek))]
    [NotifyPropertyChangedFor(nameof(IsMonth))]
    [NotifyPropertyChangedFor(nameof(IsYear))]
    private ChartRange _range = ChartRange.Week;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsBars))]
    [NotifyPropertyChangedFor(nameof(IsLine))]
    private ChartMode _mode = ChartMode.Line;

    [ObservableProperty] private IReadOnlyList<ChartBarItem> _bars = System.Array.Empty<ChartBarItem>();
    [ObservableProperty] private string _totalText = string.Empty;
    [ObservableProperty] private string _averageText = string.Empty;
    [ObservableProperty] private string _sessionsText = string.Empty;
    [ObservableProperty] private string _longestText = string.Empty;
    [ObservableProperty] private string _compareText = string.Empty;
    [ObservableProperty] private string _selectedTitle = string.Empty;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasSelectedGames))]
    private IReadOnlyList<MostPlayedItemViewModel> _selectedGames = System.Array.Empty<MostPlayedItemViewModel>();

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasTopGames))]
    private IReadOnlyList<MostPlayedItemViewModel> _topGames = System.Array.Empty<MostPlayedItemViewModel>();

    /// <summary>
    /// HasSelection is raised from the partial change hook below so it fires whenever SelectedKey
    /// moves between null and a value.
    /// </summary>
    [ObservableProperty]
    private object? _selectedKey;
    partial void OnSelectedKeyChanged(object? value) => OnPropertyChanged(nameof(HasSelection));

    public bool HasTopGames => TopGames.Count > 0;
    public bool HasSelection => SelectedKey is not null;
    public bool HasSelectedGames => SelectedGames.Count > 0;
    public bool IsToday => Range == ChartRange.Today;
    public bool IsWeek => Range == ChartRange.Week;
    public bool IsMonth => Range == ChartRange.Month;
    public bool IsYear => Range == ChartRange.Year;
    public bool IsBars => Mode == ChartMode.Bars;
    public bool IsLine => Mode == ChartMode.Line;

    public System.Windows.Input.ICommand? SelectRange { get; set; }

    public System.Windows.Input.ICommand? SelectBucket { get; set; }

    /// <summary>
    /// Resets the key, games and title together so HasSelection and HasSelectedGames both turn
    /// false; each read of this property builds a new command instance.
    /// </summary>
    public System.Windows.Input.ICommand ClearSelection => new RelayCommand(() =>
    {
        SelectedKey = null;
        SelectedGames = System.Array.Empty<MostPlayedItemViewModel>();
        SelectedTitle = string.Empty;
    });

    /// <summary>
    /// The parameter is parsed by enum name, so "Bars" selects bar mode; null or an unrecognised
    /// string yields default(ChartMode), the enum's zero value.
    /// </summary>
    public System.Windows.Input.ICommand SetMode => new RelayCommand<string>(mode =>
        Mode = System.Enum.TryParse<ChartMode>(mode, out var parsed) ? parsed : default);
}
