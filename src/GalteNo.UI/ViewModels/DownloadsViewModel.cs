/*
 * Runs a downloads screen that polls the download manager every 1.5 seconds through a dispatcher
 * timer and on each pass rebuilds one card per content id and box title, then the queue rows, the
 * lifecycle operation state of each card and the aggregate speed figures, and finally redraws a
 * throughput chart. Card and queue-row commands call the download manager or the lifecycle
 * service, refresh at once, and report the first failure in a modal. Sorting, date bucketing and
 * the hidden-card filter live in a collection view over Groups, which is refreshed only when the
 * visible key set changes. InitializeAsync loads state before the timer starts; StopPolling and
 * Dispose stop it.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Diagnostics;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Data;
using System.Windows.Media;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using GalteNo.AppServices;
using GalteNo.Common.Results;
using GalteNo.Domain.Installation;
using GalteNo.UI.Services;
using GalteNo.UI.Views;
using GalteNo.UI.Views.Modal;

namespace GalteNo.UI.ViewModels;

public sealed partial class DownloadsViewModel : ObservableObject, IDisposable
{
    /// <summary>
    /// Drawing height of the chart; y coordinates are ChartHeight minus the scaled value, so zero
    /// sits on the bottom edge.
    /// </summary>
    private const double ChartHeight = 140;
    /// <summary>
    /// Caps both history queues; with only timer ticks adding samples, 120 samples cover about 180
    /// seconds of busy time.
    /// </summary>
    private const int MaxHistoryPoints = 120;
    /// <summary>
    /// Width used for the x layout until the view reports a measured width through
    /// UpdateChartWidth.
    /// </summary>
    private const double DefaultChartWidth = 700;
    private readonly IDownloadManagerService _downloadManagerService;
    private readonly IDownloadSettingsDialogService _downloadSettingsDialogService;
    private readonly ISettingsService _settingsService;
    private readonly INavigationService _navigationService;
    private readonly IDownloadFoldersService _downloadFolders;
    private readonly TicketsViewModel _tickets;
    private readonly IGameLifecycleService _gameLifecycleService;
    private readonly IDownloadAutomationService _automationService;
    private readonly IVerifyDownloadDialogService _verifyDialog;
    private readonly System.Windows.Threading.DispatcherTimer _pollTimer;
    /// <summary>
    /// Throughput samples in MB/s, oldest at the head; the disk queue below is filled in the same
    /// passes, so index i of each matches.
    /// </summary>
    private readonly Queue<double> _speedHistoryMbps = new();
    private readonly Queue<double> _diskHistoryMbps = new();
    private double _chartWidth = DefaultChartWidth;
    /// <summary>
    /// Null before the first sample or when the manager reports no counter; either case leaves the
    /// disk rate at zero for that pass.
    /// </summary>
    private long? _lastDiskBytes;
    private long _lastDiskTicks;
    /// <summary>
    /// Running maximum of summed active speed, in bytes per second; nothing in this class lowers
    /// it.
    /// </summary>
    private double _peakSpeedBytesPerSecond;

    public DownloadsViewModel(
        IDownloadManagerService downloadManagerService,
        IDownloadSettingsDialogService downloadSettingsDialogService,
        ISettingsService settingsService,
        INavigationService navigationService,
        IDownloadFoldersService downloadFolders,
        TicketsViewModel tickets,
        IGameLifecycleService gameLifecycleService,
        InstallationViewModel installationViewModel,
        DownloadAutomationViewModel automation,
        IDownloadAutomationService automationService,
        IVerifyDownloadDialogService verifyDialog)
    {
        _verifyDialog = verifyDialog;
        Automation = automation;
        _automationService = automationService;
        _downloadManagerService = downloadManagerService;
        _downloadSettingsDialogService = downloadSettingsDialogService;
        _settingsService = settingsService;
        _navigationService = navigationService;
        _downloadFolders = downloadFolders;
        _tickets = tickets;
        _gameLifecycleService = gameLifecycleService;
        InstallationViewModel = installationViewModel;
        // The default view is shared by every binding to Groups, so its sort, grouping and filter
        // apply wherever Groups is shown through it.
        GroupsView = CollectionViewSource.GetDefaultView(Groups);
        GroupsView.SortDescriptions.Add(new SortDescription(nameof(DownloadGroupCardViewModel.AddedAtUtc), ListSortDirection.Descending));
        GroupsView.GroupDescriptions.Add(new PropertyGroupDescription(nameof(DownloadGroupCardViewModel.DateBucketLabel)));
        // The filter reads ShowHidden when it is evaluated, so a change to ShowHidden only takes
        // effect after GroupsView.Refresh, which OnShowHiddenChanged triggers.
        GroupsView.Filter = o => o is DownloadGroupCardViewModel g && (ShowHidden || !g.IsTucked);
        _pollTimer = new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromSeconds(1.5) };
        // Each tick awaits a full RefreshAsync on the UI thread.
        _pollTimer.Tick += async (_, _) => await RefreshAsync();
    }

    /// <summary>
    /// Raised just before GroupsView.Refresh, and ListRefreshed just after, only when the visible
    /// signature changed.
    /// </summary>
    public event Action? ListRefreshing;

    public event Action? ListRefreshed;

    /// <summary>Refreshes the visible-row set only when it actually changed.</summary>
    private string _visibleSignature = string.Empty;

    private void RefreshListIfChanged()
    {
        // Joins the keys of visible cards in Groups order, e.g. cards 12|A and 7|B, neither
        // tucked, give "12|A;7|B"; tucking 7|B while ShowHidden is false gives "12|A".
        var signature = string.Join(';', Groups.Where(g => ShowHidden || !g.IsTucked).Select(g => g.GroupKey));
        // An equal signature means the same visible cards in the same order, so the view refresh
        // and both events are skipped.
        if (signature == _visibleSignature) return;
        _visibleSignature = signature;
        ListRefreshing?.Invoke();
        GroupsView.Refresh();
        ListRefreshed?.Invoke();
    }

    public ObservableCollection<DownloadGroupCardViewModel> Groups { get; } = new();
    public ObservableCollection<DownloadGroupCardViewModel> ActiveGroupsStrip { get; } = new();
    public DownloadAutomationViewModel Automation { get; }

    [ObservableProperty]
    private string? _statusMessage;

    /// <summary>
    /// Only "Downloads" and "Installations" are assigned; the two Is…TabActive properties compare
    /// against exactly these strings.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsDownloadsTabActive))]
    [NotifyPropertyChangedFor(nameof(IsInstallationsTabActive))]
    private string _activeTab = "Downloads";

    [ObservableProperty]
    private string _currentSpeedText = "۰ مگابایت/ثانیه";

    [ObservableProperty]
    private string _peakSpeedText = "۰ مگابایت/ثانیه";

    [ObservableProperty]
    private string _totalDownloadedText = "۰ مگابایت";

    [ObservableProperty]
    private int _activeCount;

    [ObservableProperty]
    private string _queueRemainingText = "—";

    [ObservableProperty]
    private string _queueEtaText = "—";

    [ObservableProperty]
    private bool _hasPausable;

    [ObservableProperty]
    private bool _hasPosterStack;

    [ObservableProperty]
    private Geometry? _chartBars;

    // Static rank order: the list is rebuilt only when this snapshot changes, not every poll.
    private IReadOnlyList<DownloadTaskView> _lastViews = System.Array.Empty<DownloadTaskView>();
    /// <summary>
    /// Key, activity and card status of each queue entry at the last rebuild; SyncQueue rebuilds
    /// QueueRows only when this changes.
    /// </summary>
    private string _queueSignature = string.Empty;
    public ObservableCollection<QueueRowViewModel> QueueRows { get; } = new();

    [ObservableProperty]
    private string _chartMaxLabel = "۸ MB/s";

    [ObservableProperty]
    private PointCollection _chartLinePoints = new();

    [ObservableProperty]
    private PointCollection _chartAreaPoints = new();

    [ObservableProperty]
    private PointCollection _chartDiskPoints = new();

    [ObservableProperty]
    private string _diskSpeedText = "۰ مگابایت/ثانیه";

    [ObservableProperty]
    private bool _hasQueue;

    [ObservableProperty]
    private bool _showHidden;

    [ObservableProperty]
    private int _hiddenCount;

    [ObservableProperty]
    private bool _hasResumable;

    [ObservableProperty]
    private bool _isAutomationOpen;

    public ICollectionView GroupsView { get; }
    public InstallationViewModel InstallationViewModel { get; }

    public bool IsDownloadsTabActive => ActiveTab == "Downloads";

    public bool IsInstallationsTabActive => ActiveTab == "Installations";

    [RelayCommand]
    private void ShowDownloadsTab()
    {
        // Leaving the installations tab stops its polling; the downloads timer is not touched.
        ActiveTab = "Downloads";
        InstallationViewModel.StopPolling();
    }

    [RelayCommand]
    private async Task ShowInstallationsTabAsync()
    {
        ActiveTab = "Installations";
        // The installation view model is initialised again every time its tab is shown.
        await InstallationViewModel.InitializeAsync();
    }

    private async Task ApplyQueueOrderAsync(IReadOnlyList<Guid> order)
    {
        // The new order is computed from _lastViews, the snapshot the rows were built from, not
        // from a fresh fetch.
        var result = await _downloadManagerService.ReorderQueueAsync(order);
        if (result.IsFailure)
            ShowError("تغییر ترتیب صف", result.Error.Message);
        // Refreshes even on failure so the rows show the order the service actually holds.
        await RefreshAsync();
    }

    /// <summary>
    /// A null row does nothing; otherwise the order from QueueOrderLogic.AfterNext over the last
    /// snapshot is sent to the service.
    /// </summary>
    [RelayCommand]
    private Task QueueNextAsync(QueueRowViewModel? row)
        => row is null
            ? Task.CompletedTask
            : ApplyQueueOrderAsync(QueueOrderLogic.AfterNext(QueueOrderLogic.Build(_lastViews), row.GroupKey));

    /// <summary>
    /// Same as QueueNext, but passes an offset of -1 to QueueOrderLogic.AfterMove; QueueLater
    /// passes 1.
    /// </summary>
    [RelayCommand]
    private Task QueueEarlierAsync(QueueRowViewModel? row)
        => row is null
            ? Task.CompletedTask
            : ApplyQueueOrderAsync(QueueOrderLogic.AfterMove(QueueOrderLogic.Build(_lastViews), row.GroupKey, -1));

    [RelayCommand]
    private Task QueueLaterAsync(QueueRowViewModel? row)
        => row is null
            ? Task.CompletedTask
            : ApplyQueueOrderAsync(QueueOrderLogic.AfterMove(QueueOrderLogic.Build(_lastViews), row.GroupKey, 1));

    [RelayCommand]
    private async Task QueueNowAsync(QueueRowViewModel? row)
    {
        if (row is null) return;
        // Each manual start path here, QueueNow, Resume and ResumeAll, calls NoteManualResume
        // before asking the manager to run anything.
        _automationService.NoteManualResume();
        var result = await _downloadManagerService.DownloadNowAsync(row.Entry.PartIds);
        if (result.IsFailure)
            ShowError("شروع دانلود", result.Error.Message);
        await RefreshAsync();
    }

    /// <summary>
    /// Relies on SyncGroups having run first in the same pass, because both the signature and the
    /// rows look up cards in Groups.
    /// </summary>
    private void SyncQueue(IReadOnlyList<DownloadTaskView> views)
    {
        _lastViews = views;
        var entries = QueueOrderLogic.Build(views);
        // One segment per entry, e.g. "12|A:True:Active"; a status change on a card rebuilds the
        // rows even if the order is unchanged.
        var signature = string.Join(';', entries.Select(e =>
            $"{e.GroupKey}:{e.IsActive}:{Groups.FirstOrDefault(g => g.GroupKey == e.GroupKey)?.Status}"));
        if (signature == _queueSignature) return;   // unchanged since last rebuild
        _queueSignature = signature;

        QueueRows.Clear();
        var waitingOnly = entries.Where(e => !e.IsActive).ToList();
        var rank = 1;
        foreach (var entry in entries)
        {
            var card = Groups.FirstOrDefault(g => g.GroupKey == entry.GroupKey);
            // Entries with no matching card are skipped without consuming a rank, so ranks stay
            // contiguous.
            if (card is null) continue;
            // Marks the first and last waiting entries; with a single waiting entry both flags are
            // true for it.
            var isFirstWaiting = waitingOnly.Count > 0 && waitingOnly[0].GroupKey == entry.GroupKey;
            var isLastWaiting = waitingOnly.Count > 0 && waitingOnly[^1].GroupKey == entry.GroupKey;
            QueueRows.Add(new QueueRowViewModel(card, entry, rank++, isFirstWaiting, isLastWaiting));
        }

        // A single row is not shown as a queue.
        HasQueue = QueueRows.Count >= 2;
    }

    partial void OnShowHiddenChanged(bool value)
    {
        // Clearing the signature forces a view refresh even when no card is tucked, so the filter
        // is re-evaluated with the new ShowHidden.
        _visibleSignature = string.Empty;
        RefreshListIfChanged();
    }

    [RelayCommand]
    private void ToggleShowHidden() => ShowHidden = !ShowHidden;

    [RelayCommand]
    private void ToggleAutomation() => IsAutomationOpen = !IsAutomationOpen;

    public async Task InitializeAsync()
    {
        // The first refresh completes before the timer starts, so ticks never run against an
        // unloaded list; automation is initialised last.
        await RefreshAsync();
        _pollTimer.Start();
        await Automation.InitializeAsync();
    }

    public void StopPolling()
    {
        _pollTimer.Stop();
        // Also stops installation polling, which Dispose does not.
        InstallationViewModel.StopPolling();
    }

    /// <summary>
    /// Receives the measured drawing width directly from the view.
    /// </summary>
    public void UpdateChartWidth(double width)
    {
        // Ignores non-positive widths and changes under one unit, e.g. 700 to 700.4, which would
        // only redraw an identical chart.
        if (width <= 0 || Math.Abs(width - _chartWidth) < 1) return;
        _chartWidth = width;
        RedrawChart();
    }

    [RelayCommand]
    private async Task PauseAsync(DownloadGroupCardViewModel? group)
    {
        if (group is null) return;
        // Pauses every part of the group concurrently, refreshes so the card shows what took
        // effect, then reports only the first failure.
        var results = await Task.WhenAll(group.PartIds.Select(id => _downloadManagerService.PauseAsync(id)));
        await RefreshAsync();
        if (results.FirstOrDefault(r => r.IsFailure) is { } failure)
            ShowError("توقف دانلود", failure.Error.Message);
    }

    [RelayCommand]
    private async Task ResumeAsync(DownloadGroupCardViewModel? group)
    {
        if (group is null) return;
        _automationService.NoteManualResume();
        var results = await Task.WhenAll(group.PartIds.Select(id => _downloadManagerService.ResumeAsync(id)));
        await RefreshAsync();
        if (results.FirstOrDefault(r => r.IsFailure) is { } failure)
            ShowError("ادامه‌ی دانلود", failure.Error.Message);
    }

    [RelayCommand]
    private async Task RemoveAsync(DownloadGroupCardViewModel? group)
    {
        if (group is null) return;
        var results = await Task.WhenAll(group.PartIds.Select(id => _downloadManagerService.RemoveAsync(id)));
        await RefreshAsync();
        if (results.FirstOrDefault(r => r.IsFailure) is { } failure)
            ShowError("حذف دانلود", failure.Error.Message);
    }

    [RelayCommand]
    private async Task DeleteFilesAsync(DownloadGroupCardViewModel? group)
    {
        if (group is null) return;
        // Unlike pause, resume and remove, the file deletion takes all part ids in one call and
        // returns one result.
        var result = await _downloadManagerService.DeleteFilesAsync(group.PartIds);
        await RefreshAsync();
        if (result.IsFailure) ShowError("حذف فایل‌های دانلودی", result.Error.Message);
    }

    [RelayCommand]
    private async Task InstallFromBackupAsync(DownloadGroupCardViewModel? group)
    {
        if (group is null) return;
        var result = await _gameLifecycleService.StartBackupInstallAsync(group.ContentId, group.BoxTitle);
        // On failure nothing is refreshed and the tab stays put; on success the installations tab
        // is opened after a refresh.
        if (result.IsFailure)
        {
            ShowError("نصب از طریق فایل‌های بکاپ", result.Error.Message);
            return;
        }

        await RefreshAsync();
        await ShowInstallationsTabAsync();
    }

    [RelayCommand]
    private async Task PauseAllAsync()
    {
        // Queued groups are included as well as pausable ones, so waiting parts are held too;
        // individual results are not reported.
        var ids = Groups.Where(g => g.CanPause || g.IsQueued).SelectMany(g => g.PartIds).ToList();
        await Task.WhenAll(ids.Select(id => _downloadManagerService.PauseAsync(id)));
        await RefreshAsync();
    }

    [RelayCommand]
    private async Task ResumeAllAsync()
    {
        _automationService.NoteManualResume();
        // Only groups whose card reports CanResume are resumed.
        var ids = Groups.Where(g => g.CanResume).SelectMany(g => g.PartIds).ToList();
        await Task.WhenAll(ids.Select(id => _downloadManagerService.ResumeAsync(id)));
        await RefreshAsync();
    }

    [RelayCommand]
    private Task VerifyAsync(DownloadGroupCardViewModel? group)
    {
        if (group is null) return Task.CompletedTask;
        // The dialog receives a factory taking a cancellation token, so the verification runs, and
        // can be cancelled, under the dialog's control.
        return _verifyDialog.ShowAsync(group.ContentTitle, group.BoxTitle,
            ct => _gameLifecycleService.VerifyDownloadAsync(group.ContentId, group.BoxTitle, ct));
    }

    [RelayCommand]
    private async Task OpenSettingsAsync(DownloadGroupCardViewModel? group)
    {
        if (group is null) return;
        var settingsViewModel = new DownloadSettingsViewModel(_downloadManagerService)
        {
            GroupTitle = group.ContentTitle + " — " + group.BoxTitle,
            PartIds = group.PartIds,
            HasStarted = group.HasStarted,
            IsQueued = group.IsQueued,
            DestinationFolder = group.DestinationDirectory,
            CanChangeAutoInstall = group.CanChangeAutoInstall,
            FoldersService = _downloadFolders
        };
        // The configured folders are listed first; the task's own destination is
        // put in front of them when it is not already among them.
        foreach (var folder in await _downloadFolders.GetAsync())
            settingsViewModel.Folders.Add(folder.Path);
        var alreadyListed = settingsViewModel.Folders.Contains(
            settingsViewModel.DestinationFolder, StringComparer.OrdinalIgnoreCase);
        if (!alreadyListed)
            settingsViewModel.Folders.Insert(0, settingsViewModel.DestinationFolder);

        // Auto-install mode is set from the group's override after the other properties and
        // folders are filled in.
        settingsViewModel.InitializeAutoInstallMode(group.AutoInstallOverride);
        _downloadSettingsDialogService.ShowSettings(settingsViewModel);
    }

    [RelayCommand]
    private void OpenGame(int contentId)
    {
        // Ids of zero or below are ignored.
        if (contentId > 0)
            _navigationService.NavigateToGameDetails(contentId);
    }

    [RelayCommand]
    private void OpenTickets()
    {
        var window = new TicketsWindow(_tickets);
        ModalWindow.PlaceOver(window);
        // OpenSite is read after PlaceOver returns and decides whether the account tickets page is
        // opened.
        if (window.OpenSite)
            _navigationService.NavigateToAccountPath("/dashboard/tickets");
    }

    [RelayCommand]
    private async Task OpenGlobalSettingsAsync()
    {
        var settings = new GlobalDownloadSettingsViewModel(_settingsService, _downloadFolders);
        // Settings are loaded before the window is created, so it opens already filled.
        await settings.LoadAsync();
        ModalWindow.PlaceOver(new GlobalDownloadSettingsWindow(settings));
    }

    /// <summary>
    /// Every error uses the same modal, with the action name placed in the title.
    /// </summary>
    private static void ShowError(string action, string message) =>
        MessageModal.Show($"خطا در {action}", message, MessageKind.Error, "باشه");

    private async Task RefreshAsync()
    {
        // Order matters: SyncGroups creates and updates cards, SyncQueue then reads their status,
        // and the operation state and stats below read the updated cards.
        var views = await _downloadManagerService.GetAllAsync();
        SyncGroups(views);
        SyncQueue(views);

        var operations = await _gameLifecycleService.GetOperationsAsync();
        // Builds keys in the same ContentId|BoxTitle form as SyncGroups, keeping only the state of
        // the most recently updated operation per box.
        var latestByBox = operations
            .GroupBy(o => $"{o.ContentId}|{o.BoxTitle}")
            .ToDictionary(g => g.Key, g => g.OrderByDescending(o => o.UpdatedAtUtc).First().State);
        var installedBoxes = await _gameLifecycleService.GetInstalledBoxKeysAsync();
        foreach (var group in Groups)
            group.SetOperationState(
                latestByBox.GetValueOrDefault(group.GroupKey), installedBoxes.Contains(group.GroupKey));

        if (Groups.Count == 0)
        {
            // The empty-list message is set when there are no cards and cleared only while it is
            // still the current text, so other status messages survive.
            StatusMessage = "هنوز دانلودی شروع نشده است.";
        }
        else if (StatusMessage == "هنوز دانلودی شروع نشده است.")
        {
            StatusMessage = null;
        }

        UpdateAggregateStats();
    }

    /// <summary>
    /// Groups the views by ContentId|BoxTitle; existing cards are updated in place rather than
    /// replaced, so bindings and strip membership keep the same instances.
    /// </summary>
    private void SyncGroups(IReadOnlyList<DownloadTaskView> views)
    {
        var groups = views
            .GroupBy(v => $"{v.ContentId}|{v.BoxTitle}")
            .ToDictionary(g => g.Key, g => (IReadOnlyList<DownloadTaskView>)g.ToList());

        // Walks backwards so RemoveAt does not shift indices still to be visited.
        for (var i = Groups.Count - 1; i >= 0; i--)
        {
            if (!groups.ContainsKey(Groups[i].GroupKey))
                Groups.RemoveAt(i);
        }

        foreach (var (key, items) in groups)
        {
            var existing = Groups.FirstOrDefault(g => g.GroupKey == key);
            if (existing is not null)
                existing.Update(items);
            else
                Groups.Add(new DownloadGroupCardViewModel(key, items));
        }

        // The strip keeps its existing order: cards no longer active are removed, newly active
        // ones are appended at the end.
        var activeGroups = Groups.Where(g => g.IsActive).ToList();
        for (var i = ActiveGroupsStrip.Count - 1; i >= 0; i--)
        {
            if (!activeGroups.Contains(ActiveGroupsStrip[i]))
                ActiveGroupsStrip.RemoveAt(i);
        }

        foreach (var group in activeGroups.Where(g => !ActiveGroupsStrip.Contains(g)))
            ActiveGroupsStrip.Add(group);
    }

    private void UpdateAggregateStats()
    {
        // Summed in bytes per second over active cards only.
        var totalSpeed = Groups.Where(g => g.IsActive).Sum(g => g.SpeedBytesPerSecond);
        _peakSpeedBytesPerSecond = Math.Max(_peakSpeedBytesPerSecond, totalSpeed);

        // History is sampled only while something is actually downloading, so nothing
        // piles up in the queues when idle and the lines stay continuous across pauses.
        var isBusy = ActiveGroupsStrip.Count > 0;
        // E.g. 3,145,728 bytes per second becomes 3.0 MB/s.
        var speedMbps = totalSpeed / (1024.0 * 1024.0);
        if (isBusy)
        {
            _speedHistoryMbps.Enqueue(speedMbps);
            while (_speedHistoryMbps.Count > MaxHistoryPoints)
                _speedHistoryMbps.Dequeue();
        }

        // Disk write rate, derived from the bytes written since the previous sample.
        var diskWritten = _downloadManagerService.GetDiskWrittenBytes();
        var diskTicks = Stopwatch.GetTimestamp();
        var diskSpeedMbps = 0.0;
        // A rate needs a previous sample and a counter that did not go down; a lower counter than
        // last time yields zero instead of a negative rate.
        if (diskWritten is { } diskBytes
            && _lastDiskBytes is { } lastBytes
            && diskBytes >= lastBytes)
        {
            var seconds = Stopwatch.GetElapsedTime(_lastDiskTicks, diskTicks).TotalSeconds;
            // Intervals of 0.2 seconds or less yield zero, e.g. a command refresh right after a
            // tick; 15,728,640 bytes over 1.5 seconds gives 10 MB/s.
            diskSpeedMbps = seconds > 0.2 ? (diskBytes - lastBytes) / seconds / (1024.0 * 1024.0) : 0;
        }

        // The previous sample is updated every pass, busy or idle, so the next rate is always
        // measured from this pass.
        _lastDiskBytes = diskWritten;
        _lastDiskTicks = diskTicks;
        if (isBusy)
        {
            _diskHistoryMbps.Enqueue(diskSpeedMbps);
            while (_diskHistoryMbps.Count > MaxHistoryPoints)
                _diskHistoryMbps.Dequeue();
        }

        DiskSpeedText = FormatSpeed((long)(diskSpeedMbps * 1024 * 1024));
        ActiveCount = ActiveGroupsStrip.Count;
        // The poster stack appears only with two or more active downloads.
        HasPosterStack = ActiveGroupsStrip.Count >= 2;
        HasPausable = Groups.Any(g => g.CanPause || g.IsQueued);
        HiddenCount = Groups.Count(g => g.IsTucked);
        // Runs after HiddenCount is updated, so the list refresh sees the current tucked state of
        // every card.
        RefreshListIfChanged();
        HasResumable = Groups.Any(g => g.CanResume);

        // Only cards with status "Active" or "Queued" count; e.g. 600 MB remaining at 10 MB/s
        // gives an ETA of 60 seconds.
        var remaining = Groups.Where(g => g.Status is "Active" or "Queued").Sum(g => g.RemainingBytes);
        QueueRemainingText = remaining > 0 ? DownloadFormatting.FormatBytes(remaining) : "—";
        QueueEtaText = remaining > 0 && totalSpeed > 0
            ? DownloadFormatting.FormatDuration(remaining / (double)totalSpeed)
            : "—";

        CurrentSpeedText = FormatSpeed(totalSpeed);
        PeakSpeedText = FormatSpeed((long)_peakSpeedBytesPerSecond);
        TotalDownloadedText = DownloadFormatting.FormatBytes(Groups.Sum(g => g.CompletedBytes));

        RedrawChart();
    }

    private void RedrawChart()
    {
        // Copies both queues so the drawing works on a fixed snapshot.
        var speed = _speedHistoryMbps.ToList();
        var disk = _diskHistoryMbps.ToList();

        // One shared scale for both lines, so the gap between "what the connection
        // delivered" and "what reached the disk" is read straight off the chart.
        var observedMax = Math.Max(
            speed.Count > 0 ? speed.Max() : 0,
            disk.Count > 0 ? disk.Max() : 0);
        // Rounds the larger maximum of the two histories up to a scale step, e.g. 5.3 MB/s gives
        // an 8 MB/s top.
        var chartMax = NiceCeiling(observedMax);
        ChartMaxLabel = $"{chartMax:0} MB/s";

        // Oldest point sits on the left edge, newest on the right; both histories
        // share the same timeline, so they line up point for point.
        var diskPoints = new PointCollection();
        // A line needs at least two points, so one disk sample draws nothing.
        if (disk.Count >= 2)
        {
            // Pitch is width over 119 gaps, about 5.88 at 700 wide; the offset right-aligns, so
            // with 30 samples the first sits at 90 pitches and the newest at the right edge.
            var stepX = _chartWidth / (MaxHistoryPoints - 1);
            var diskOffset = MaxHistoryPoints - disk.Count;
            for (var i = 0; i < disk.Count; i++)
                diskPoints.Add(new Point((diskOffset + i) * stepX, ChartHeight - (disk[i] / chartMax * ChartHeight)));
        }

        ChartDiskPoints = diskPoints;
        // The line and area collections are always reset to empty here; only the bars and the disk
        // line carry data.
        ChartLinePoints = new PointCollection();
        ChartAreaPoints = new PointCollection();

        if (speed.Count == 0)
        {
            // No samples means no bars at all rather than an empty geometry.
            ChartBars = null;
            return;
        }

        var stepXValue = _chartWidth / (MaxHistoryPoints - 1);

        // One bar per sample, laid out at the same pitch as the disk line.
        var offset = MaxHistoryPoints - speed.Count;

        // Bars take two thirds of the pitch, but are never narrower than two pixels.
        var barWidth = Math.Max(2, stepXValue * 0.66);

        // One frozen geometry holds a closed figure for every non-empty bar.
        var bars = new StreamGeometry();
        using (var context = bars.Open())
        {
            for (var i = 0; i < speed.Count; i++)
            {
                var mbps = speed[i];
                // Non-zero samples get at least two pixels, e.g. 0.05 MB/s on an 8 MB/s scale is
                // 0.875 pixels and is drawn at 2; zero samples are skipped.
                var barHeight = Math.Max(mbps > 0 ? 2 : 0, mbps / chartMax * ChartHeight);
                if (barHeight <= 0) continue;
                var x = (offset + i) * stepXValue;
                var barTop = ChartHeight - barHeight;
                // Each bar is a filled, closed rectangle from its top-left corner, across, down to
                // the baseline and back.
                context.BeginFigure(new Point(x, barTop), true, true);
                context.LineTo(new Point(x + barWidth, barTop), false, false);
                context.LineTo(new Point(x + barWidth, ChartHeight), false, false);
                context.LineTo(new Point(x, ChartHeight), false, false);
            }
        }
        // Freezing makes the geometry read-only before it is assigned to the bound property.
        bars.Freeze();
        ChartBars = bars;
    }

    /// <summary>
    /// Returns the first power of two from 1 to 1024 at or above value, then multiples of 500, e.g.
    /// 0 gives 1, 5.3 gives 8, 1025 gives 1500.
    /// </summary>
    private static double NiceCeiling(double value)
    {
        foreach (var step in new[] { 1, 2, 4, 8, 16, 32, 64, 128, 256, 512, 1024 })
        {
            if (value <= step) return step;
        }

        return Math.Ceiling(value / 500) * 500;
    }

    /// <summary>
    /// Appends the per-second suffix to the formatted byte count.
    /// </summary>
    private static string FormatSpeed(long bytesPerSecond) =>
        DownloadFormatting.FormatBytes(bytesPerSecond) + "/ثانیه";

    /// <summary>
    /// Stops the poll timer only; installation polling is stopped through StopPolling.
    /// </summary>
    public void Dispose()
    {
        _pollTimer.Stop();
    }
}
