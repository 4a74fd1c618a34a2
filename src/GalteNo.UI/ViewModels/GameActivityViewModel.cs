/*
 * Builds one game's playtime chart and summary from the session service, and lists the runs behind
 * a clicked bucket. LoadAsync plans the time windows for the current Range, fetches per-window
 * seconds plus range summaries, and stores the windows so each bar's integer Key can be mapped
 * back to its window. Range and mode changes are written to the chart preferences. SelectRange
 * reloads through LoadAsync. SelectBucket reuses the stored windows and content id, so LoadAsync
 * must run before any bucket is selected.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using GalteNo.AppServices;
using GalteNo.Common.Formatting;
using GalteNo.Domain.Playtime;
using GalteNo.UI.Views.Controls;

namespace GalteNo.UI.ViewModels;

/// <summary>
/// One game's activity view model: the hour/day/month/year playtime chart with a mode
/// toggle, the period summary and its comparison, and the selected bucket's exact
/// runs.
/// </summary>
public sealed partial class GameActivityViewModel : ObservableObject
{
    private readonly IPlaySessionService _playSessions;
    private readonly IChartPreferences _chartPreferences;
    /// <summary>
    /// Remembered by LoadAsync so SelectRange can reload and SelectBucket can query the same game.
    /// </summary>
    private int _contentId;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasSelection))]
    private object? _selectedKey;

    [ObservableProperty] private bool _hasAnyPlay;

    /// <summary>
    /// Parallel to Bars: bar Key i refers to _windows[i], which SelectBucket uses to bound-check
    /// and to find the window's time span.
    /// </summary>
    private IReadOnlyList<ChartWindow> _windows = [];

    public GameActivityViewModel(IPlaySessionService playSessions, IChartPreferences chartPreferences)
    {
        _playSessions = playSessions;
        _chartPreferences = chartPreferences;
        // Stored strings that don't parse fall back to Month and Line, matching the field
        // defaults.
        Range = System.Enum.TryParse<ChartRange>(chartPreferences.Current.GameRange, out var range)
            ? range
            : ChartRange.Month;
        Mode = System.Enum.TryParse<ChartMode>(chartPreferences.Current.Mode, out var mode)
            ? mode
            : ChartMode.Line;
    }

    [ObservableProperty] private IReadOnlyList<ChartBarItem> _bars = [];
    [ObservableProperty] private string _totalText = string.Empty;
    [ObservableProperty] private string _averageText = string.Empty;
    [ObservableProperty] private string _sessionsText = string.Empty;
    [ObservableProperty] private string _longestText = string.Empty;
    [ObservableProperty] private string _compareText = string.Empty;
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsToday))]
    [NotifyPropertyChangedFor(nameof(IsWeek))]
    [NotifyPropertyChangedFor(nameof(IsMonth))]
    [NotifyPropertyChangedFor(nameof(IsYear))]
    private ChartRange _range = ChartRange.Month;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsBars))]
    [NotifyPropertyChangedFor(nameof(IsLine))]
    private ChartMode _mode = ChartMode.Line;

    [ObservableProperty] private string _selectedTitle = string.Empty;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasSelectedRuns))]
    private IReadOnlyList<SessionLineViewModel> _selectedRuns = [];

    public bool HasSelection => SelectedKey is not null;
    public bool HasSelectedRuns => SelectedRuns.Count > 0;
    public bool IsToday => Range == ChartRange.Today;
    public bool IsWeek => Range == ChartRange.Week;
    public bool IsMonth => Range == ChartRange.Month;
    public bool IsYear => Range == ChartRange.Year;
    public bool IsBars => Mode == ChartMode.Bars;
    public bool IsLine => Mode == ChartMode.Line;

    /// <summary>Loads (or reloads, for a new game) the chart for <paramref name="contentId"/>.</summary>
    public async Task LoadAsync(int contentId)
    {
        _contentId = contentId;
        var now = System.DateTime.Now;
        // Results are aligned by index, so seconds[i] belongs to plan[i].
        var plan = ActivityChartPlan.WindowsFor(Range, now);
        var seconds = await _playSessions.GetWindowSecondsAsync(
            plan.Select(w => (w.From, w.To)).ToList(), contentId);
        // Summary of the range, from its first window up to today.
        var summary = await _playSessions.GetRangeSummaryAsync(
            DateOnly.FromDateTime(plan[0].From), DateOnly.FromDateTime(now), contentId);
        var total = await _playSessions.GetGamePlaytimeAsync(contentId);

        // Compare the same number of days, just before this period.
        var periodDays = System.Math.Max(1,
            DateOnly.FromDateTime(now).DayNumber - DateOnly.FromDateTime(plan[0].From).DayNumber + 1);
        var previousFrom = System.DateOnly.FromDateTime(plan[0].From).AddDays(-periodDays);
        var prevSummary = await _playSessions.GetRangeSummaryAsync(
            previousFrom, System.DateOnly.FromDateTime(plan[0].From).AddDays(-1), contentId);

        // Assigned only after every await, so the windows and Bars switch to the new plan
        // together.
        _windows = plan;
        HasAnyPlay = total.TotalSeconds > 0;
        Bars = [.. plan.Select((w, i) => new ChartBarItem(
            Label: w.Label,
            Seconds: seconds[i],
            ValueText: ActivityChartPlan.ValueText(seconds[i]),
            TooltipText: $"{w.Title}: {(seconds[i] >= 60 ? PersianFormat.DurationSeconds(seconds[i]) : "بدون بازی")}",
            Key: i))];
        // Old selections index the previous plan's windows, so they are cleared.
        SelectedKey = null;
        SelectedRuns = [];
        SelectedTitle = string.Empty;

        TotalText = summary.TotalSeconds >= 60
            ? $"مجموع: {PersianFormat.DurationSeconds(summary.TotalSeconds)}"
            : "مجموع: بدون بازی در این بازه";
        // Divides the range total by the same day count as periodDays. For example, 36000 seconds
        // over 10 days gives 3600 per day. The Today range shows no daily average.
        AverageText = Range == ChartRange.Today
            ? string.Empty
            : $"میانگین روزانه: {PersianFormat.DurationSeconds(summary.TotalSeconds / Math.Max(1, System.DateOnly.FromDateTime(now).DayNumber - System.DateOnly.FromDateTime(plan[0].From).DayNumber + 1))}";
        CompareText = ActivityChartPlan.CompareText(summary.TotalSeconds, prevSummary.TotalSeconds);
        SessionsText = $"تعداد اجرا: {PersianFormat.Number(summary.SessionCount)}";
        LongestText = summary.LongestSessionSeconds > 0
            ? $"طولانی‌ترین اجرا: {PersianFormat.DurationSeconds(summary.LongestSessionSeconds)}"
            : string.Empty;
    }

    [RelayCommand]
    private async Task SelectRange(string range)
    {
        var parsed = System.Enum.TryParse<ChartRange>(range, out var value) ? value : ChartRange.Month;
        // Choosing the current range does nothing, which avoids a needless reload.
        if (parsed == Range) return;
        Range = parsed;
        _chartPreferences.SaveAsync(_chartPreferences.Current with { GameRange = Range.ToString() });
        await LoadAsync(_contentId);
    }

    [RelayCommand]
    private void SetMode(string mode)
    {
        // Only the display style changes, so the bars are not reloaded. Unknown values fall back
        // to Line.
        Mode = System.Enum.TryParse<ChartMode>(mode, out var parsed) ? parsed : ChartMode.Line;
        _chartPreferences.SaveAsync(_chartPreferences.Current with { Mode = Mode.ToString() });
    }

    [RelayCommand]
    private void ClearSelection()
    {
        SelectedKey = null;
        SelectedRuns = [];
        SelectedTitle = string.Empty;
    }

    [RelayCommand]
    private async Task SelectBucket(object? key)
    {
        // Ignores keys that are not a valid index into the current windows.
        if (key is not int index || index < 0 || index >= _windows.Count) return;
        // Clicking the already selected bucket toggles the selection off.
        if (SelectedKey is int current && current == index)
        {
            ClearSelection();
            return;
        }

        var window = _windows[index];
        SelectedKey = index;
        SelectedTitle = window.Title;

        var sessions = await _playSessions.GetSessionsAsync(_contentId);
        // Another bucket may have been chosen, or the selection cleared, while sessions were
        // loading. In that case this stale result is dropped.
        if (SelectedKey is not int chosen || chosen != index) return;

        // A session's end is EndedAtUtc, or LastSeenAtUtc for a run with no end, converted to
        // local time. Its start is the end minus DurationSeconds. Only runs overlapping the window
        // are kept, newest first. The shown Duration is the overlapping part alone, so a two-hour
        // run that crosses into a one-hour bucket by 20 minutes lists 20 minutes.
        var lines = (from s in sessions
                     let end = (s.EndedAtUtc ?? s.LastSeenAtUtc).ToLocalTime()
                     let overlap = PlaySessionMath.OverlapSeconds(
                         end, s.DurationSeconds, window.From, window.To)
                     where overlap > 0
                     orderby end descending
                     select new SessionLineViewModel(
                         When: PersianFormat.Digits(end.AddSeconds(-s.DurationSeconds).ToString("HH:mm", CultureInfo.InvariantCulture))
                               + " — " + PersianFormat.Digits(end.ToString("HH:mm", CultureInfo.InvariantCulture)),
                         Duration: PersianFormat.DurationSeconds(overlap),
                         Source: SourceText(s.LaunchSource)))
                    .ToList();
        SelectedRuns = lines;
        SelectedTitle = lines.Count == 0
            ? $"{window.Title} · اجرایی نبود"
            : $"{window.Title} · {PersianFormat.Number(lines.Count)} اجرا";
    }

    /// <summary>
    /// Any source other than these two shows the launch-button text.
    /// </summary>
    private static string SourceText(PlayLaunchSource source) => source switch
    {
        PlayLaunchSource.Translation => "اجرای فارسی",
        PlayLaunchSource.Shortcut => "میان‌بر",
        _ => "دکمه‌ی اجرا",
    };
}
