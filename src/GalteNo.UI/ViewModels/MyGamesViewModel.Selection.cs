/*
 * Handles the "my games" page: per-card commands such as favourite, uninstall, health check and
 * the card menu, plus multi-selection, batch actions, filtering and sorting into Items, and a live
 * timer that polls download and install progress. ApplyFilterAndSort rebuilds every card from _all
 * each time. Selection is therefore kept by content id in _selectedIds and copied onto new cards,
 * and each card's PropertyChanged feeds OnCardSelectionChanged. Progress lives in the _progress
 * map, which LiveTickAsync rebuilds on every tick and which is re-applied to freshly built cards.
 * Most actions that change games finish by awaiting InitializeAsync.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using GalteNo.AppServices;
using GalteNo.Common.Results;
using GalteNo.Common.Formatting;
using GalteNo.Domain.Library;
using GalteNo.Domain.Installation;
using GalteNo.UI.Services;
using GalteNo.UI.ViewModels;
using GalteNo.UI.Views.Modal;
using System.Diagnostics;

namespace GalteNo.UI.ViewModels;

public sealed partial class MyGamesViewModel : ObservableObject
{
    [RelayCommand]
    private async Task ToggleFavoriteAsync(MyGameCardViewModel? item)
    {
        // A null card is ignored. Cancellation is not caught and propagates, while any other
        // failure is shown to the user and traced.
        if (item is null)
        {
            return;
        }

        try
        {
            await _favorites.ToggleFavoriteAsync(item.ContentId);
        }
        catch (Exception exception) when (exception is not OperationCanceledException)
        {
            _notificationService.ShowLaunchError(item.ContentTitle, "تغییر علاقه‌مندی ذخیره نشد.");
            Trace.TraceWarning("Favourite toggle failed: " + exception.Message);
        }
    }
    [RelayCommand]
    private async Task DeleteGameAsync(MyGameCardViewModel? item)
    {
        // Only installed cards can be uninstalled. InitializeAsync runs whether or not the user
        // confirmed the uninstall.
        if (item is null || !item.IsInstalled)
        {
            return;
        }

        await _management.ConfirmAndUninstallAsync(item.ContentId, item.ContentTitle);
        await InitializeAsync();
    }
    [RelayCommand]
    private void ToggleSelectionMode()
    {
        // Leaving selection mode drops every selected id; entering it keeps any ids already held.
        IsSelectionMode = !IsSelectionMode;
        if (!IsSelectionMode)
        {
            ClearSelection();
        }
    }

    [RelayCommand]
    private void SelectAll()
    {
        // Only cards currently in Items are marked, so games hidden by the filter stay unselected;
        // ids reach _selectedIds through the PropertyChanged handler attached in
        // ApplyFilterAndSort.
        foreach (var card in Items)
        {
            card.IsSelected = true;
        }
    }

    [RelayCommand]
    private void ClearSelection()
    {
        // The set is cleared first, and SelectedCount is assigned explicitly, because selected ids
        // may belong to games with no card in Items and so would never be removed by the per-card
        // handler.
        _selectedIds.Clear();
        foreach (var card in Items)
        {
            card.IsSelected = false;
        }

        SelectedCount = 0;
    }

    private void OnCardSelectionChanged(MyGameCardViewModel card)
    {
        // Because _selectedIds is a set, repeated adds or removes for the same id change nothing,
        // so the count stays correct.
        if (card.IsSelected)
        {
            _selectedIds.Add(card.ContentId);
        }
        else
        {
            _selectedIds.Remove(card.ContentId);
        }

        // کارت‌هایی که همین الان در فیلتر نیستند هم باید در شمارش باشند.
        SelectedCount = _selectedIds.Count;
    }

    /// <summary>
    /// Draws from _all rather than Items, so selected games hidden by the current filter or search
    /// are still acted on; the result follows the order of _all.
    /// </summary>
    private List<GameFacts> SelectedFacts()
        => _all.Where(c => _selectedIds.Contains(c.Facts.ContentId)).Select(c => c.Facts).ToList();

    [RelayCommand]
    private Task FavoriteSelectedAsync() => SetFavoriteForSelectionAsync(true);

    [RelayCommand]
    private Task UnfavoriteSelectedAsync() => SetFavoriteForSelectionAsync(false);

    private async Task SetFavoriteForSelectionAsync(bool favorite)
    {
        // The favourites service only toggles, so only games whose flag differs are toggled. For
        // example, with 5 selected, 2 already favourite, and favorite=true, 3 toggles run.
        var wanted = SelectedFacts().Where(f => f.IsFavorite != favorite).ToList();

        foreach (var game in wanted)
        {
            try
            {
                await _favorites.ToggleFavoriteAsync(game.ContentId);
            }
            catch (Exception exception) when (exception is not OperationCanceledException)
            {
                // A failure is traced and the loop moves on to the next game, so one bad game does
                // not stop the rest.
                Trace.TraceWarning($"Favourite change failed for {game.ContentId}: {exception.Message}");
            }
        }

        // The reported number is the count of games attempted, read from wanted.
        BatchStatus = wanted.Count == 0
            ? "همه‌ی بازی‌های انتخاب‌شده از قبل همین وضعیت را داشتند."
            : $"علاقه‌مندی {PersianFormat.Number(wanted.Count)} بازی تغییر کرد.";
    }

    [RelayCommand]
    private async Task RemoveSelectedAsync()
    {
        var facts = SelectedFacts();
        // IsBatchRunning stops a second batch from starting while one is in flight; an empty
        // selection does nothing.
        if (facts.Count == 0 || IsBatchRunning)
        {
            return;
        }

        IsBatchRunning = true;
        try
        {
            // Progress<T> posts to the context it was created on, so status updates from the
            // service land on the UI thread.
            var progress = new Progress<string>(message => BatchStatus = message);
            var result = await _management.RemoveManyAsync(facts, progress);

            if (result.Confirmed is false)
            {
                // When the user declines, the status is cleared and the selection is kept, so they
                // can try again.
                BatchStatus = null;
                return;
            }

            var completed = result.Outcomes.Count(o => o.Kind is BatchOutcomeKind.Success);
            var failed = result.Outcomes.Where(o => o.Kind is BatchOutcomeKind.Failed).ToList();

            // پیام جمعی واحد و شفاف — نه یک تأیید جدا برای هر بازی.
            var parts = new List<string>();
            // An empty run plan means every selected game was skipped, so "nothing to remove" is
            // shown instead of "0 removed".
            if (result.Plan.Run.Count == 0)
            {
                parts.Add("بازی‌ای برای حذف نبود.");
            }
            else
            {
                parts.Add($"{PersianFormat.Number(completed)} بازی حذف شد.");
            }

            if (failed.Count > 0)
            {
                parts.Add($"{PersianFormat.Number(failed.Count)} مورد ناموفق: "
                    + string.Join("؛ ", failed.Select(f => $"{f.Item.Title} ({f.Message})")));
            }

            if (result.Plan.Skipped.Count > 0)
            {
                parts.Add("انجام نشد: " + string.Join("؛ ", result.Plan.Skipped.Select(s => $"{s.Title} — {s.Reason}")));
            }

            // With 3 planned, 2 succeeding, 1 failing and 1 skipped, the result reads "2 removed.
            // 1 failed: title (message). Not done: title — reason".
            BatchStatus = string.Join(" ", parts);
            ClearSelection();
            await InitializeAsync();
        }
        finally
        {
            // Reset in finally, so an exception from the service cannot leave batch actions
            // locked.
            IsBatchRunning = false;
        }
    }

    /// <summary>
    /// بررسی سلامت نصب بازی‌های انتخاب‌شده (فقط بازی‌های نصب‌شده).
    /// </summary>
    [RelayCommand]
    private async Task CheckSelectedAsync()
    {
        // Selected games that are not installed are left out; an empty list is handled by
        // CheckInstallsAsync with its own message.
        var installed = SelectedFacts().Where(f => f.IsInstalled).Select(f => f.ContentId).ToList();
        await CheckInstallsAsync(installed);
    }

    /// <summary>بررسی سلامت یک بازی.</summary>
    [RelayCommand]
    private async Task CheckInstallAsync(MyGameCardViewModel? item)
    {
        if (item is null || !item.IsInstalled)
        {
            return;
        }

        // The dialog reopens and re-checks for as long as the chosen action returns true. Closing
        // the dialog (null) or an action that returns false ends the loop.
        while (true)
        {
            var action = await _installCheck.ShowAsync(item.PrimaryTitle,
                ct => RunInstallCheckAsync(item.ContentId, item.PrimaryTitle));

            if (action is null || !await action.Run())
            {
                break;
            }
        }

        await InitializeAsync();
    }

    /// <summary>
    /// Builds what the check dialog shows. Each reported HealthAction becomes a button, and any
    /// action value not listed in the switch gets no button.
    /// </summary>
    private async Task<InstallCheckResult> RunInstallCheckAsync(int contentId, string title)
    {
        var report = await _health.CheckAsync(contentId);
        if (report.IsHealthy)
        {
            return new InstallCheckResult(true, "نصب سالم است",
                "پوشه‌ی نصب و فایل اجرایی بازی پیدا شد.", Array.Empty<InstallCheckAction>());
        }

        var actions = new List<InstallCheckAction>();
        foreach (var action in report.Actions)
        {
            switch (action)
            {
                case HealthAction.FindExecutable:
                    actions.Add(new InstallCheckAction("پیدا کردن دوباره‌ی فایل اجرایی", async () =>
                    {
                        var found = await _health.FindExecutableAsync(contentId);
                        if (found.IsFailure)
                        {
                            // The failure is only shown here; returning true still makes
                            // CheckInstallAsync run the check again.
                            MessageModal.Show(title, found.Error.Message, MessageKind.Warning, "باشه");
                        }

                        return true;
                    }));
                    break;

                case HealthAction.ReinstallFromDownload:
                    actions.Add(new InstallCheckAction("حذف رکورد و نصب دوباره از فایل‌های دانلودشده", async () =>
                    {
                        await _management.ConfirmAndUninstallAsync(contentId, title);
                        // Returning false ends the dialog loop after an uninstall, since there is
                        // no longer an install to re-check.
                        return false;
                    }));
                    break;

                case HealthAction.RemoveRecord:
                    actions.Add(new InstallCheckAction("حذف بازی", async () =>
                    {
                        await _management.ConfirmAndUninstallAsync(contentId, title);
                        return false;
                    }, IsDanger: true));
                    break;
            }
        }

        return new InstallCheckResult(false, "مشکلی پیدا شد", HealthMessage(report), actions);
    }

    /// <summary>
    /// Status values other than the two listed fall through to a generic "state unknown" text.
    /// </summary>
    private static string HealthMessage(HealthReport report) => report.Status switch
    {
        HealthStatus.HasPathIssue => "فایل اجرایی بازی در مسیر ثبت‌شده نیست، ولی پوشه‌ی نصب هست.",
        HealthStatus.FilesMissing => "پوشه‌ی نصب بازی پیدا نشد.",
        _ => "وضعیت نصب مشخص نیست."
    };

    private async Task CheckInstallsAsync(List<int> contentIds)
    {
        HealthItems.Clear();
        // HasHealthItems is raised by hand, here after clearing and again after filling, so the
        // view updates its visibility.
        OnPropertyChanged(nameof(HasHealthItems));

        if (contentIds.Count == 0)
        {
            BatchStatus = "بازی نصب‌شده‌ای برای بررسی انتخاب نشده است.";
            return;
        }

        var healthy = 0;
        // Games are checked one after another. Healthy ones are only counted, and each unhealthy
        // one becomes a list item. For example, 4 ids with 3 healthy produce "3 healthy, 1 with
        // problems".
        foreach (var contentId in contentIds)
        {
            var report = await _health.CheckAsync(contentId);
            if (report.IsHealthy)
            {
                healthy++;
            }
            else
            {
                HealthItems.Add(BuildHealthItem(report));
            }
        }

        OnPropertyChanged(nameof(HasHealthItems));
        BatchStatus = HealthItems.Count == 0
            ? $"{PersianFormat.Number(healthy)} بازی بررسی شد؛ همه سالم‌اند."
            : $"{PersianFormat.Number(healthy)} بازی سالم، {PersianFormat.Number(HealthItems.Count)} بازی مشکل دارد.";

        await InitializeAsync();
    }

    /// <summary>
    /// Builds an inline list entry whose buttons are commands. Each command runs its action and
    /// then calls CheckInstallsAsync for that single game, which clears HealthItems, so the list
    /// then shows only that game's new result.
    /// </summary>
    private HealthItemViewModel BuildHealthItem(HealthReport report)
    {
        var actions = new List<(string Label, System.Windows.Input.ICommand Command)>();
        foreach (var action in report.Actions)
        {
            switch (action)
            {
                case HealthAction.FindExecutable:
                    actions.Add(("پیدا کردن دوباره‌ی فایل اجرایی", new AsyncRelayCommand(async () =>
                    {
                        var result = await _health.FindExecutableAsync(report.ContentId);
                        BatchStatus = result.IsSuccess
                            ? $"«{report.Title}»: فایل اجرایی دوباره پیدا شد."
                            : $"«{report.Title}»: {result.Error.Message}";
                        await CheckInstallsAsync([report.ContentId]);
                    })));
                    break;

                case HealthAction.ReinstallFromDownload:
                    actions.Add(("حذف رکورد و نصب دوباره از فایل‌های دانلودشده", new AsyncRelayCommand(async () =>
                    {
                        await _management.ConfirmAndUninstallAsync(report.ContentId, report.Title);
                        await CheckInstallsAsync([report.ContentId]);
                    })));
                    break;

                case HealthAction.RemoveRecord:
                    actions.Add(("حذف بازی", new AsyncRelayCommand(async () =>
                    {
                        await _management.ConfirmAndUninstallAsync(report.ContentId, report.Title);
                        await CheckInstallsAsync([report.ContentId]);
                    })));
                    break;
            }
        }

        return new HealthItemViewModel(report.Title, HealthMessage(report), actions);
    }

    [RelayCommand]
    private void ToggleMenu(MyGameCardViewModel? item)
    {
        if (item is null)
        {
            return;
        }

        item.IsMenuOpen = !item.IsMenuOpen;
        if (item.IsMenuOpen)
        {
            // Collection options are filled only when the menu opens, so they reflect the
            // collections at that moment.
            FillCollectionOptions(item);
        }
    }

    private void ApplyFilterAndSort()
    {
        // Maps filtered facts back to their library items. ToDictionary throws if _all holds two
        // entries with the same ContentId.
        var byId = _all.ToDictionary(c => c.Facts.ContentId, c => c);
        // The tab counts are computed over the whole library, not over what is currently shown.
        var counts = MyGamesLogic.Counts(_all.Select(c => c.Facts).ToList());
        AllCount = counts[MyGamesFilter.All];
        InstalledCount = counts[MyGamesFilter.Installed];
        DownloadedCount = counts[MyGamesFilter.DownloadedNotInstalled];
        DownloadingCount = counts[MyGamesFilter.Downloading];
        FavoritesCount = counts[MyGamesFilter.Favorites];
        NeedsUpdateCount = counts[MyGamesFilter.NeedsUpdate];
        NeverPlayedCount = counts[MyGamesFilter.NeverPlayed];
        MissingCount = counts[MyGamesFilter.MissingFile];
        ExternalCount = counts[MyGamesFilter.External];
        AccountCount = counts[MyGamesFilter.InAccount];
        HiddenCount = _all.Count(c => c.Facts.IsHidden);

        var collection = _arrangement.Collections.FirstOrDefault(c => c.Id == ActiveCollectionId);
        // A chosen collection replaces the filter tab: the collection is applied first, then Apply
        // runs with MyGamesFilter.All, so only sort and search still narrow it. An id matching no
        // collection falls back to the normal filter.
        IReadOnlyList<GameFacts> shown = collection is not null
            ? MyGamesLogic.Apply(MyGamesLogic.ApplyCollection(_all.Select(c => c.Facts), collection, Sort), MyGamesFilter.All, Sort, SearchText)
            : MyGamesLogic.Apply(_all.Select(c => c.Facts), Filter, Sort, SearchText);

        // ژانر و سال فقط وقتی اعمال می‌شوند که کاربر انتخابی کرده باشد.
        if (HasFacetFilter)
        {
            var years = (YearFrom, YearTo);
            shown = shown.Where(g => MyGamesLogic.MatchesFacets(g, _selectedGenres, years.Item1, years.Item2)).ToList();
        }

        RefreshCollectionCounts();

        // Cards are rebuilt from scratch, which is why selection and progress are restored from
        // the id-keyed state below.
        Items.Clear();

        foreach (var facts in shown)
        {
            var source = byId[facts.ContentId];
            var card = new MyGameCardViewModel(source.Item, source.Facts, this);
            // Set before the handler is attached, so restoring the flag does not call back into
            // OnCardSelectionChanged.
            card.IsSelected = _selectedIds.Contains(facts.ContentId);
            // Progress is restored from the last tick, so rebuilt cards show it without waiting
            // for the next timer tick.
            if (_progress.TryGetValue(facts.ContentId, out var progress))
            {
                card.ApplyProgress(progress.Percent, progress.Indeterminate, progress.Text);
            }
            card.PropertyChanged += (_, e) =>
            {
                if (e.PropertyName == nameof(MyGameCardViewModel.IsSelected))
                {
                    OnCardSelectionChanged(card);
                }
            };


            Items.Add(card);
        }

        // Ids of games gone from the library are dropped, while ids of games merely filtered out
        // are kept.
        _selectedIds.IntersectWith(_all.Select(c => c.Facts.ContentId));
        SelectedCount = _selectedIds.Count;

        // The empty-state message is chosen in this order: results present means no message; an
        // empty collection with no search gets the collection message; an active genre or year
        // filter over a non-empty library gets the facet message; anything else gets the generic
        // one.
        if (shown.Count > 0)
        {
            StatusMessage = null;
        }
        else if (collection is not null && string.IsNullOrWhiteSpace(SearchText))
        {
            StatusMessage = collection.IsManual
                ? "این کالکشن هنوز بازی‌ای ندارد. از منوی «⋯» هر بازی، «افزودن به کالکشن» را بزنید."
                : "هیچ بازی‌ای با شرط این مجموعه الان پیدا نمی‌شود؛ هر بازی که شرط را پیدا کند خودکار اضافه می‌شود.";
        }
        else if (HasFacetFilter && _all.Count > 0)
        {
            StatusMessage = "بازی‌ای با این ژانر و سال پیدا نشد. فیلترها را از منوی قیف کم کنید.";
        }
        else
        {
            StatusMessage = MyGamesLogic.EmptyMessage(Filter, !string.IsNullOrWhiteSpace(SearchText), _all.Count);
        }
    }

    /// <summary>
    /// Unrecognised state strings fall through to the generic "preparing install" text.
    /// </summary>
    private static string InstallStateText(string state) => state switch
    {
        "Extracting" => "در حال استخراج",
        "Installing" => "در حال نصب",
        "VerifyingInstallation" => "در حال بررسی نصب",
        "DetectingExecutable" => "در حال بررسی نصب",
        "MountingImage" => "در حال آماده‌سازی تصویر دیسک",
        _ => "در حال آماده‌سازی نصب"
    };

    /// <summary>
    /// وقتی صفحه فعال است، پیشرفت دانلود و نصب به‌صورت دوره‌ای به‌روز می‌شود تا کاربر نیازی به
    /// رفرش دستی نداشته باشد.
    /// </summary>
    public void SetPageActive(bool active)
    {
        _pageActive = active;
        if (active)
        {
            _updateRefreshRequested = false;
        }

        // Starts or stops polling to match the page state.
        UpdateLiveTimer();
    }

    private void UpdateLiveTimer()
    {
        // The timer exists only while the page is active; deactivating stops it and drops it, and
        // a later activation creates a new one.
        if (_pageActive && _liveTimer is null)
        {
            _liveTimer = new System.Windows.Threading.DispatcherTimer();
            _liveTimer.Tick += async (_, _) => await LiveTickAsync();
            _liveTimer.Start();
        }
        else if (!_pageActive && _liveTimer is not null)
        {
            _liveTimer.Stop();
            _liveTimer = null;
        }

        if (_liveTimer is not null)
        {
            // Polls every 1.5 s while any game shows progress and every 4 s otherwise. Each tick
            // calls this again, so the rate adapts.
            _liveTimer.Interval = TimeSpan.FromSeconds(_progress.Count > 0 ? 1.5 : 4);
        }
    }

    private async Task LiveTickAsync()
    {
        // Ticks keep firing while the awaits below are pending, so _liveBusy keeps a slow tick
        // from overlapping the next one.
        if (_liveBusy || !_pageActive)
        {
            return;
        }

        _liveBusy = true;
        try
        {
            // The previous ids are captured before the map is replaced, for the change check
            // further down.
            var previous = _progress.Keys.ToHashSet();
            var tasks = await _downloadManager.GetAllAsync();
            var operations = await _gameLifecycleService.GetOperationsAsync();

            // بازسازی کامل نقشه هر بازه: بازی‌هایی که عملیاتشان تمام شده از نقشه
            // بیرون می‌روند.
            var now = new Dictionary<int, GameProgress>();

            var activeDownloads = tasks
                .Where(t => t.Status is "Active" or "Queued")
                .GroupBy(t => t.ContentId);

            foreach (var group in activeDownloads)
            {
                // All active or queued tasks for one game are combined. For example, 600/1000 and
                // 200/1000 give 800/2000, which is 40%. A total of zero gives an indeterminate
                // "downloading" state.
                var total = group.Sum(t => t.TotalBytes);
                var done = group.Sum(t => t.CompletedBytes);
                now[group.Key] = total > 0
                    ? new GameProgress(Math.Clamp(done * 100d / total, 0, 100), false, null)
                    : new GameProgress(0, true, "در حال دانلود");
            }

            foreach (var operation in operations.Where(o => MyGamesLogic.IsInstallingState(o.State)))
            {
                // Assigned after downloads, so an installing state replaces any download entry for
                // the same game.
                now[operation.ContentId] = new GameProgress(0, true, InstallStateText(operation.State));
            }

            _progress = now;

            foreach (var card in Items)
            {
                if (now.TryGetValue(card.ContentId, out var progress))
                {
                    card.ApplyProgress(progress.Percent, progress.Indeterminate, progress.Text);
                }
                else
                {
                    card.ClearProgress();
                }
            }

            // Only ids appearing or disappearing trigger a reload, such as a download finishing
            // and the game moving to installed; percentage changes alone only update the cards.
            var operationsChanged = previous.Any(id => !now.ContainsKey(id)) || now.Keys.Any(id => !previous.Contains(id));
            if (operationsChanged)
            {
                await InitializeAsync();
            }

            UpdateLiveTimer();
        }
        catch (Exception exception) when (exception is not OperationCanceledException)
        {
            // Only the exception type is traced; the next tick tries again.
            Trace.TraceWarning("Live progress could not be read: " + exception.GetType().Name);
        }
        finally
        {
            _liveBusy = false;
        }
    }

    private async Task RefreshUpdatesInBackgroundAsync(List<int> contentIds)
    {
        try
        {
            // Reloads only when the refresh reports at least one changed game.
            var changed = await _updates.RefreshAsync(contentIds, false);
            if (changed > 0)
            {
                // The reload is marshalled to the UI dispatcher. Unwrap makes this await wait for
                // InitializeAsync itself to finish, not just for it to start.
                await System.Windows.Application.Current.Dispatcher.InvokeAsync(async () => await InitializeAsync()).Task.Unwrap();
            }
        }
        catch (Exception exception) when (exception is not OperationCanceledException)
        {
            Trace.TraceWarning("Update refresh failed: " + exception.GetType().Name);
        }
    }
}
