using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using GalteNo.AppServices;
using GalteNo.Common.Results;
using GalteNo.Domain.Installation;
using GalteNo.Installation;
using System.Windows.Data;
using System.Windows.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace GalteNo.UI.ViewModels;

public sealed partial class InstallationViewModel : ObservableObject, IDisposable
{
    private readonly IGameLifecycleService _gameLifecycleService;
    private readonly IPrerequisiteDetectionService? _prerequisites;
    private readonly AppServices.IAccountSessionService? _session;
    private readonly Api.IPublicAccountApiClient? _accountApi;
    private readonly IDownloadManagerService _downloads;
    private readonly IInstallerAudioControl? _installerAudio;
    private readonly DispatcherTimer _pollTimer;

    public ObservableCollection<InstallationOperationCardViewModel> Operations { get; } = [];

    [ObservableProperty]
    private string? _statusMessage;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsAllFilterActive))]
    [NotifyPropertyChangedFor(nameof(IsInProgressFilterActive))]
    [NotifyPropertyChangedFor(nameof(IsFailedFilterActive))]
    [NotifyPropertyChangedFor(nameof(IsSucceededFilterActive))]
    private InstallFilter _filter;

    public bool IsAllFilterActive => Filter == InstallFilter.All;
    public bool IsInProgressFilterActive => Filter == InstallFilter.InProgress;
    public bool IsFailedFilterActive => Filter == InstallFilter.Failed;
    public bool IsSucceededFilterActive => Filter == InstallFilter.Succeeded;

    [ObservableProperty] private int _allCount;
    [ObservableProperty] private int _inProgressCount;
    [ObservableProperty] private int _failedCount;
    [ObservableProperty] private int _succeededCount;

    public ICollectionView OperationsView { get; }

    [RelayCommand]
    private void SetFilter(string? name) =>
        Filter = Enum.TryParse<InstallFilter>(name, out var parsed) ? parsed : InstallFilter.All;

    partial void OnFilterChanged(InstallFilter value)
    {
        OperationsView.Refresh();
        UpdateEmptyMessage();
    }

    /// <summary>
    /// Each game's cover photo, keyed by the ContentId on the install record (read
    /// from the downloads backend on the same poll). Once read it is KEPT: an
    /// operation can outlive the download task it came from. A NULL value for a
    /// content already asked about is remembered as well, so the same search is not
    /// repeated every poll for a game that has no cover.
    /// </summary>
    private readonly Dictionary<int, string?> _covers = [];

    public InstallationViewModel(
        IGameLifecycleService gameLifecycleService,
        IDownloadManagerService downloads,
        IPrerequisiteDetectionService? prerequisites = null,
        AppServices.IAccountSessionService? session = null,
        Api.IPublicAccountApiClient? accountApi = null,
        IInstallerAudioControl? installerAudio = null)
    {
        _installerAudio = installerAudio;
        _prerequisites = prerequisites;
        _session = session;
        _accountApi = accountApi;
        _gameLifecycleService = gameLifecycleService;
        _downloads = downloads;

        OperationsView = CollectionViewSource.GetDefaultView(Operations);
        OperationsView.Filter = obj =>
            obj is InstallationOperationCardViewModel card &&
            ListGroupingLogic.Matches(Filter, card.Operation.State);
        OperationsView.SortDescriptions.Add(new SortDescription(nameof(InstallationOperationCardViewModel.WhenUtc), ListSortDirection.Descending));
        OperationsView.GroupDescriptions.Add(new PropertyGroupDescription(nameof(InstallationOperationCardViewModel.DateBucketLabel)));

        _pollTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1.5) };
        _pollTimer.Tick += async (_, _) => await RefreshAsync();
    }

    public async Task InitializeAsync()
    {
        await RefreshAsync();
        _pollTimer.Start();
    }

    public void StopPolling() => _pollTimer.Stop();

    private async Task RefreshAsync()
    {
        // Runs on every timer tick and after every command. Nothing guards against overlap, so a
        // tick can start while an earlier refresh is still awaiting; the loops below only add,
        // update or remove cards by Id.
        var operations = await _gameLifecycleService.GetOperationsAsync();
        await LoadMissingCoversAsync(operations);
        // ToDictionary throws on a duplicate Id, so the service's list is expected to hold each
        // operation Id at most once.
        var ids = operations.ToDictionary(o => o.Id);

        // Walks backwards so RemoveAt does not shift the indexes still to be visited. Cards whose
        // operation is gone from the service are dropped first, before updating, so the counts
        // below never include them.
        for (var i = Operations.Count - 1; i >= 0; i--)
        {
            if (!ids.ContainsKey(Operations[i].Id))
            {
                Operations.RemoveAt(i);
            }
        }

        foreach (var operation in operations)
        {
            // Linear lookup per operation; for n operations a poll costs about n² comparisons,
            // e.g. 50 operations make up to 2,500.
            var card = Operations.FirstOrDefault(c => c.Id == operation.Id);

            // The sound's state comes from the installer's own file sitting inside the
            // extracted folder - there is no database row for it - so it is read once per
            // operation per poll, off the UI thread.
            var sound = await ReadInstallerSoundAsync(operation).ConfigureAwait(true);
            var hasSound = sound.HasSound;
            var muted = sound.Muted;

            if (card is null)
            {
                // A new card gets its cover only here. LoadMissingCoversAsync already ran for this
                // poll, so the dictionary holds either a URL or a remembered null for this
                // ContentId. Cards that already exist never get their CoverImageUrl set again.
                card = new InstallationOperationCardViewModel(operation);
                _covers.TryGetValue(operation.ContentId, out var cover);
                card.CoverImageUrl = cover;
                card.HasInstallerSound = hasSound;
                card.InstallerMuted = muted;
                Operations.Add(card);
            }
            else
            {
                // The live detail (HOW the installer is installing something) is
                // cleared the moment the operation fails - a stale
                // "installing animations..." line under an error is misleading.
                card.LiveDetail = GalteNo.AppServices.ListGroupingLogic.IsFailedState(operation.State)
                    ? string.Empty
                    : _gameLifecycleService.GetLiveDetail(operation.Id) ?? string.Empty;
                card.HasInstallerSound = hasSound;
                card.InstallerMuted = muted;
                card.Update(operation);
            }
        }

        // The counts are taken over every card, ignoring the current filter, so each filter button
        // can show its total while another filter is active.
        AllCount = Operations.Count;
        InProgressCount = Operations.Count(c => ListGroupingLogic.Matches(InstallFilter.InProgress, c.Operation.State));
        FailedCount = Operations.Count(c => ListGroupingLogic.Matches(InstallFilter.Failed, c.Operation.State));
        // Succeeded is counted from the card's own flag, while the other two use
        // ListGroupingLogic.Matches; the two are not required to agree.
        SucceededCount = Operations.Count(c => c.IsSucceeded);

        // The view is refreshed by hand because updating a card's properties does not re-run the
        // filter, sort or grouping.
        OperationsView.Refresh();
        UpdateEmptyMessage();
    }

    /// <summary>
    /// What the per-game installer's file states: does it carry music at all, and
    /// is it muted. It lives inside the extracted folder and is only read while the
    /// operation is installing. Read off the UI thread.
    /// </summary>
    private async Task<(bool HasSound, bool Muted)> ReadInstallerSoundAsync(
        InstallationOperation operation)
    {
        // Any case where the file cannot be read gives (false, false), so the card then shows no
        // sound control. This covers no audio service, an operation not in the "Installing" state,
        // or no extracted folder.
        if (_installerAudio is null ||
            operation.State != "Installing" ||
            string.IsNullOrEmpty(operation.ExtractedDirectory))
        {
            return (false, false);
        }

        var directory = operation.ExtractedDirectory;
        try
        {
            // ConfigureAwait(true) brings the caller back to the UI thread, which is needed
            // because the results go onto bound card properties.
            return await Task.Run(() =>
                (_installerAudio.HasSound(directory), _installerAudio.IsMuted(directory)))
                .ConfigureAwait(true);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            Trace.TraceWarning(
                $"The installer's sound could not be read: {ex.GetType().Name}");
            return (false, false);
        }
    }

    [RelayCommand]
    private async Task ToggleInstallerSoundAsync(InstallationOperationCardViewModel? card)
    {
        if (card is null || _installerAudio is null ||
            string.IsNullOrEmpty(card.Operation.ExtractedDirectory))
        {
            return;
        }

        var directory = card.Operation.ExtractedDirectory;
        // The current state is read from disk, not from the card, so a change made since the last
        // poll is not toggled back by mistake.
        var next = !_installerAudio.IsMuted(directory);

        // Off the UI thread: writing the muted state touches a file on disk.
        await Task.Run(() => _installerAudio.SetMuted(directory, next))
            .ConfigureAwait(true);

        card.InstallerMuted = next;
        // Update is called with the same operation, presumably so properties derived from
        // InstallerMuted are raised again.
        card.Update(card.Operation);
    }

    private void UpdateEmptyMessage()
    {
        // The message is chosen from the card list with the same Matches rule the view filter
        // uses. It is null whenever at least one card is visible under the current filter.
        StatusMessage = Operations.Any(c => ListGroupingLogic.Matches(Filter, c.Operation.State))
            ? null
            : Filter switch
            {
                InstallFilter.InProgress => "الان نصبی در حال انجام نیست.",
                InstallFilter.Failed => "نصب ناموفقی ندارید.",
                InstallFilter.Succeeded => "هنوز بازی‌ای با لانچر نصب نشده است.",
                _ => "هنوز نصبی انجام نشده است."
            };
    }

    /// <summary>
    /// Takes the cover from download tasks the backend still remembers, matched to
    /// each operation that is still missing one by its ContentId.
    /// </summary>
    private async Task LoadMissingCoversAsync(IReadOnlyList<InstallationOperation> operations)
    {
        // Skips the downloads call entirely once every ContentId has an entry, either a URL or a
        // remembered null. So in steady state a poll makes no request to the downloads backend.
        if (operations.All(o => _covers.ContainsKey(o.ContentId)))
        {
            return;
        }

        try
        {
            var tasks = await _downloads.GetAllAsync();
            foreach (var operation in operations.Where(o => !_covers.ContainsKey(o.ContentId)))
            {
                // Takes the first task with a non-empty cover for that ContentId. If none has one,
                // null is stored and this content is never looked up again.
                _covers[operation.ContentId] = tasks
                    .FirstOrDefault(v => v.ContentId == operation.ContentId &&
                                         !string.IsNullOrEmpty(v.CoverImageUrl))
                    ?.CoverImageUrl;
            }
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            // A failed lookup is remembered as "no cover", so it is not repeated
            // on every poll.
            Trace.TraceWarning(
                $"Covers for the installations list could not be read: {ex.GetType().Name}");
            // Only keys still missing are set to null. Entries already filled earlier in the loop
            // keep their URL.
            foreach (var operation in operations.Where(o => !_covers.ContainsKey(o.ContentId)))
            {
                _covers[operation.ContentId] = null;
            }
        }
    }

    [RelayCommand]
    private async Task RetryAsync(InstallationOperationCardViewModel? card)
    {
        if (card is null) return;
        var result = await _gameLifecycleService.RetryAsync(card.Id);
        // The error is set after the refresh, whose UpdateEmptyMessage sets StatusMessage to null
        // when any card is visible and would otherwise clear it at once.
        await RefreshAsync();
        if (result.IsFailure) StatusMessage = "خطا: " + result.Error.Message;
    }

    [RelayCommand]
    private void ReportError(InstallationOperationCardViewModel? card)
    {
        // Fire-and-forget: the report is written locally, and the optional
        // support ticket is a network call that is not awaited here.
        if (card is not null) _ = ReportAsync(card);
    }

    /// <summary>
    /// Builds the error report - ALWAYS, as a file on disk - and then, with the
    /// person's confirmation, sends it to the Lorvedex team as a SUPPORT TICKET.
    ///
    /// Writing the report needs no signed-in session and no network, which is
    /// exactly when an install has failed and the report is wanted most. The
    /// ticket is the second step and is only offered while there is a signed-in
    /// account to file it on.
    /// </summary>
    private async Task ReportAsync(InstallationOperationCardViewModel card)
    {
        // The prerequisite status is optional; null is passed on to both the file and the ticket
        // when no detection service is registered.
        var status = _prerequisites?.GetStatus();
        string rendered;
        try
        {
            // Only IO and access errors are handled here, with a modal; any other exception leaves
            // ReportAsync.
            rendered = UI.Services.InstallErrorReport.WriteAndShow(card.Operation, status);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            Views.Modal.MessageModal.Show(
                "گزارش خطا",
                $"ساخت گزارش ناموفق بود: {ex.Message}",
                Views.Modal.MessageKind.Error,
                "باشه");
            return;
        }

        StatusMessage = "گزارش خطا ساخته شد: " + rendered;

        // Without a session or an API client the flow ends after the file is written, and no
        // ticket is offered.
        var session = _session?.Current;
        if (session is null || _accountApi is null)
        {
            return;
        }

        if (!Views.Modal.MessageModal.Confirm(
                "ارسال به پشتیبانی",
                "گزارش در یک فایل ذخیره شد. می‌خواهید آن را همین حالا به‌صورت تیکت پشتیبانی برای تیم سکانس بفرستید؟",
                "ارسال تیکت",
                "فقط فایل",
                danger: false))
        {
            return;
        }

        // The subject falls back to the operation's State when there is no ErrorCode.
        var subject =
            $"خطای نصب: {card.Operation.ContentTitle} (" +
            $"{card.Operation.ErrorCode ?? card.Operation.State})";
        var sent = await _accountApi.CreateTicketAsync(
            session.Token,
            subject,
            UI.Services.InstallErrorReport.BuildForTicket(card.Operation, status),
            card.Operation.ContentId).ConfigureAwait(true);
        if (sent.IsSuccess)
        {
            StatusMessage =
                "گزارش به‌صورت تیکت برای پشتیبانی فرستاده شد؛ پاسخ را در «تیکت‌های من» سایت می‌بینید.";
            Views.Modal.MessageModal.Show(
                "ارسال شد",
                "تیکت پشتیبانی ثبت شد. پاسخ را در بخش تیکت‌های سایت می‌بینید.",
                Views.Modal.MessageKind.Info,
                "باشه");
        }
        else
        {
            // On failure the file from the first step is still on disk, which the message points
            // the person to.
            Views.Modal.MessageModal.Show(
                "ارسال نشد",
                sent.Error.Message + "\nفایل گزارش ذخیره شده است و می‌توانید آن را دستی بفرستید.",
                Views.Modal.MessageKind.Warning,
                "باشه");
        }
    }

    [RelayCommand]
    private async Task CheckAgainAsync(InstallationOperationCardViewModel? card)
    {
        if (card is null) return;
        var result = await _gameLifecycleService.RetryExecutableDiscoveryAsync(card.Id);
        await RefreshAsync();
        if (result.IsFailure) StatusMessage = "خطا: " + result.Error.Message;
    }

    [RelayCommand]
    private void OpenInstaller(InstallationOperationCardViewModel? card)
    {
        var path = card?.Operation.InstallerPath;
        // A path that is missing or no longer exists is ignored silently, with no status message.
        if (string.IsNullOrEmpty(path) || !File.Exists(path)) return;
        // UseShellExecute lets the shell open the path by its file association rather than
        // starting it as a bare executable.
        Process.Start(new ProcessStartInfo(path) { UseShellExecute = true });
    }

    [RelayCommand]
    private async Task CancelAsync(InstallationOperationCardViewModel? card)
    {
        if (card is null) return;
        var result = await _gameLifecycleService.CancelAsync(card.Id);
        await RefreshAsync();
        if (result.IsFailure) StatusMessage = "خطا: " + result.Error.Message;
    }

    [RelayCommand]
    private async Task StartInstallAsync(InstallationOperationCardViewModel? card)
    {
        if (card is null) return;
        var result = await _gameLifecycleService.StartInstallAsync(card.Id);
        await RefreshAsync();
        if (result.IsFailure) StatusMessage = "خطا: " + result.Error.Message;
    }

    [RelayCommand]
    private async Task OpenDownloadFolderAsync(InstallationOperationCardViewModel? card)
    {
        if (card is null) return;
        var folder = await _gameLifecycleService.GetDownloadDirectoryAsync(card.Id);
        if (folder.IsFailure)
        {
            StatusMessage = "خطا: " + folder.Error.Message;
            return;
        }

        // A folder that no longer exists is skipped without any message.
        if (Directory.Exists(folder.Value))
        {
            // The folder is quoted so a path with spaces reaches explorer as one argument.
            Process.Start(new ProcessStartInfo("explorer.exe", $"\"{folder.Value}\"")
            {
                UseShellExecute = true
            });
        }
    }

    /// <summary>
    /// Only stops the timer. The Tick handler stays attached, so a later Start would poll again.
    /// </summary>
    public void Dispose() => _pollTimer.Stop();
}
