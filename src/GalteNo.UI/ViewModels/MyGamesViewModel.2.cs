/*
 * Manages the library's collections: the saved collection definitions in _arrangement, the chips
 * and cards built from them, the game picker for manual collections, drag-and-drop onto
 * collections, and the per-game menu actions. Every change is written through _stateService first.
 * Only after that succeeds is local state changed, and in most cases ReloadArrangementAsync then
 * re-reads the arrangement, rebuilds chips and cards, and reapplies filtering. The picker shares
 * _pickerExcluded, _pickerChecked and PickerCount across OpenPicker, RebuildPickerGames,
 * OnPickerGameChanged and ConfirmPickerAsync. Failed saves other than cancellations are traced,
 * often reported in BatchStatus, and leave the view as it was.
 */
using System.Diagnostics;
using System.Windows.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Win32;
using GalteNo.AppServices;
using GalteNo.Common.Formatting;
using GalteNo.Common.Results;
using GalteNo.Domain.Library;
using GalteNo.UI.Services;
using GalteNo.UI.Views.Modal;
using Wpf.Ui.Controls;

using GalteNo.UI.ViewModels;

namespace GalteNo.UI.ViewModels;

/// <summary>
/// ViewModel یکپارچه‌ی برگه‌ی «کتابخانه»: دو زیربرگه‌ی «بازی‌ها» و «کالکشن‌ها».
/// </summary>
public sealed partial class MyGamesViewModel : ObservableObject
{
    #region انتخاب بازی‌ها برای یک کالکشن دستی

    /// <summary>نام لازم است، چون انتخاب‌گر کالکشنی تازه می‌سازد.</summary>
    public bool PickerNeedsName => PickerTargetId is null;

    /// <summary>متن دکمه‌ی تأیید انتخاب‌گر.</summary>
    public string PickerConfirmText => PickerTargetId is not null
        ? $"افزودن {PersianFormat.Number(PickerCount)} بازی"
        : PickerCount <= 0 ? "ساخت کالکشن خالی"
        : $"ساخت کالکشن ({PersianFormat.Number(PickerCount)} بازی)";
    #endregion

    /// <summary>
    /// چیپ‌ها و کارت‌های کالکشن‌ها به ترتیب ذخیره در تنظیمات، از همین یک فهرست ساخته می‌شوند.
    /// </summary>
    private void RebuildCollections()
    {
        // Both lists are emptied and refilled with new view models, so counts and covers start
        // unset until RefreshCollectionCounts runs again.
        Collections.Clear();
        CollectionCards.Clear();

        // Chips and cards both follow the stored order of _arrangement.Collections, so a
        // collection's chip and card sit at the same index.
        foreach (var definition in _arrangement.Collections)
        {
            // IsActive is set at creation so the open collection is highlighted even before counts
            // are refreshed.
            Collections.Add(new CollectionChipViewModel(definition.Id, definition.Name, this)
            {
                IsActive = definition.Id == ActiveCollectionId
            });
            CollectionCards.Add(new CollectionCardViewModel(definition.Id, definition.Name, definition.IsManual, this));
        }

        // These properties derive from the rebuilt lists and _arrangement, so their change
        // notifications are raised by hand here.
        OnPropertyChanged(nameof(HasCollections));
        OnPropertyChanged(nameof(HasNoCollections));
        OnPropertyChanged(nameof(ActiveCollectionIsManual));
    }

    /// <summary>هنوز کالکشنی نیست.</summary>
    public bool HasNoCollections => CollectionCards.Count == 0;

    /// <summary>
    /// Only these collections carry explicit GameIds, so only they are offered in the per-game and
    /// bulk "add to collection" menus.
    /// </summary>
    private IEnumerable<CollectionDefinition> ManualCollections =>
        _arrangement.Collections.Where(c => c.IsManual);

    /// <summary>
    /// شمارش هر کالکشن و کاورهای هر کارت کالکشن از اقلام فعلی محاسبه می‌شوند.
    /// </summary>
    private void RefreshCollectionCounts()
    {
        // The facts are taken once, so every chip is evaluated against the same snapshot of the
        // current items.
        var facts = _all.Select(c => c.Facts).ToList();
        foreach (var chip in Collections)
        {
            // A chip whose definition is no longer in the arrangement is skipped and keeps its
            // previous count.
            var definition = _arrangement.Collections.FirstOrDefault(c => c.Id == chip.Id);
            if (definition is null)
            {
                continue;
            }

            // The member count does not depend on the sort, but the fixed UpdateDesc order decides
            // which members supply the four covers below.
            var inCollection = MyGamesLogic.ApplyCollection(facts, definition, MyGamesSort.UpdateDesc);
            chip.Count = inCollection.Count;
            // Re-syncs the highlight, because ActiveCollectionId may have changed since the chip
            // was built.
            chip.IsActive = chip.Id == ActiveCollectionId;

            var tile = CollectionCards.FirstOrDefault(c => c.Id == chip.Id);
            if (tile is not null)
            {
                tile.Count = inCollection.Count;
                // Each member's cover URL is looked up in _all by ContentId; members with no card
                // or a blank URL are dropped, and at most four are kept. For example, six members
                // with two blank URLs give the four remaining covers in sort order.
                tile.Covers = inCollection
                    .Select(m => _all.FirstOrDefault(g => g.Facts.ContentId == m.ContentId)?.Item.CoverImageUrl)
                    .Where(url => !string.IsNullOrWhiteSpace(url))
                    .Cast<string>()
                    .Take(4)
                    .ToList();
            }
        }
    }

    /// <summary>
    /// کالکشن فعال در تنظیمات ذخیره می‌شود تا باز شدن دوباره‌ی برنامه همان نما را نشان دهد.
    /// </summary>
    private void PersistActiveCollection()
    {
        // The id is copied before Task.Run, so a later change to ActiveCollectionId cannot change
        // what this call saves.
        var id = ActiveCollectionId;
        // The save runs in the background and the UI does not wait for it; any failure is
        // swallowed, because the view already shows the change.
        _ = Task.Run(async () =>
        {
            try { await _stateService.SetActiveCollectionAsync(id); }
            catch (Exception) { /* ذخیره‌نشدن کالکشن فعال مانع کار نیست. */ }
        });
    }

    /// <summary>
    /// یک کالکشن را باز می‌کند؛ زدن دوباره روی کالکشن فعال، آن را می‌بندد.
    /// </summary>
    [RelayCommand]
    private void OpenCollection(string? id)
    {
        // Acts as a toggle. With "a" active, clicking "a" gives null (the collection closes),
        // clicking "b" gives "b", and a null id always gives null.
        ActiveCollectionId = id is not null && id != ActiveCollectionId ? id : null;

        PersistActiveCollection();
        // Filtering is reapplied at once so the game list reflects the new collection without
        // waiting for the background save.
        ApplyFilterAndSort();
    }

    [RelayCommand]
    private void ExitCollection()
    {
        ActiveCollectionId = null;
        PersistActiveCollection();
        ApplyFilterAndSort();
    }

    [RelayCommand]
    private void StartNewCollection()
    {
        // The name is cleared so the dialog does not show input left over from a previous attempt.
        NewCollectionName = string.Empty;
        IsNewCollectionOpen = true;
    }

    [RelayCommand]
    private void CancelNewCollection() => IsNewCollectionOpen = false;

    /// <summary>
    /// کالکشنی با فیلتر و جستجوی فعلی (یا همان‌های کالکشن فعال) می‌سازد و آن را باز می‌کند.
    /// </summary>
    [RelayCommand]
    private async Task ConfirmNewCollectionAsync()
    {
        var name = NewCollectionName.Trim();
        // A blank or whitespace-only name returns without feedback and the dialog stays open.
        if (name.Length == 0) { return; }

        var active = _arrangement.Collections.FirstOrDefault(c => c.Id == ActiveCollectionId);
        // Inside an open collection, the new one copies that collection's filter instead of the
        // current Filter. The search prefers the current non-blank SearchText, trimmed, and
        // otherwise falls back to the open collection's search. For example, SearchText " y "
        // gives "y", and an empty SearchText with the open collection's search "x" gives "x".
        var filter = active?.Filter ?? Filter.ToString();
        var search = !string.IsNullOrWhiteSpace(SearchText) ? SearchText.Trim() : active?.Search;
        // The "N" format gives 32 hex digits with no hyphens as the new id. The last argument is
        // null, and AddGamesToActiveCollection only opens the picker for collections whose GameIds
        // is non-null.
        var collection = new CollectionDefinition(Guid.NewGuid().ToString("N"), name, filter, search, null);
        try
        {
            // The collection is saved first and then made active. If either call throws, the
            // dialog stays open and local state is unchanged.
            await _stateService.SaveCollectionAsync(collection);
            await _stateService.SetActiveCollectionAsync(collection.Id);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            // OperationCanceledException is excluded from the filter so cancellation propagates to
            // the caller.
            BatchStatus = "مجموعه ذخیره نشد.";
            Trace.TraceWarning($"Collection could not be saved: {ex.Message}");
            return;
        }

        IsNewCollectionOpen = false;
        // The search is now stored in the collection itself, so the free search box is emptied to
        // avoid filtering twice.
        SearchText = string.Empty;
        ActiveCollectionId = collection.Id;
        // The arrangement is re-read rather than updated in place, so the list shows exactly what
        // the state service stored.
        _arrangement = await _stateService.GetAsync();
        RebuildCollections();
        ApplyFilterAndSort();
    }

    [RelayCommand]
    private async Task DeleteActiveCollectionAsync()
    {
        // The property pattern both checks for an open collection and binds its id.
        if (ActiveCollectionId is not { } id) { return; }
        try { await _stateService.DeleteCollectionAsync(id); }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            Trace.TraceWarning($"Collection could not be deleted: {ex.Message}");
            return;
        }

        // The open collection is cleared only after the delete succeeded.
        ActiveCollectionId = null;
        _arrangement = await _stateService.GetAsync();
        RebuildCollections();
        ApplyFilterAndSort();
    }

    /// <summary>
    /// انتخاب‌گر را با عنوان، مقصد و بازی‌های از پیش تیک‌خورده باز می‌کند؛ بازی‌هایی که
    /// از قبل در کالکشن مقصدند کنار گذاشته می‌شوند. جستجوی انتخاب‌گر خالی می‌شود و
    /// فهرست بی‌درنگ از داده‌ی محلی پر می‌شود.
    /// </summary>
    private void OpenPicker(string title, string? targetId, IEnumerable<int> alreadyIn, IEnumerable<int> preChecked)
    {
        PickerTitle = title;
        PickerTargetId = targetId;
        PickerName = string.Empty;
        // Games already in the target collection are excluded and dropped from the pre-checked
        // set. For example, alreadyIn {1,2} and preChecked {2,3} give checked {3} and a
        // PickerCount of 1.
        _pickerExcluded = alreadyIn.ToHashSet();
        _pickerChecked.Clear();
        foreach (var id in preChecked.Where(id => !_pickerExcluded.Contains(id)))
        {
            _pickerChecked.Add(id);
        }

        PickerCount = _pickerChecked.Count;
        // The search is reset so the rebuild below lists every selectable game.
        PickerSearch = string.Empty;
        RebuildPickerGames();
        IsPickerOpen = true;
    }

    /// <summary>بازسازی فهرست انتخاب‌گر از عبارت جستجو و بازی‌های غیرقابل‌انتخاب.</summary>
    private void RebuildPickerGames()
    {
        PickerGames.Clear();
        // A null title never matches.
        static bool TitleContains(string? text, string needle) =>
            text?.Contains(needle, StringComparison.OrdinalIgnoreCase) == true;

        // The needle is trimmed; an empty needle lists every eligible game.
        var needle = PickerSearch.Trim();
        // Hidden games and excluded games are never listed; the rest are ordered by title using
        // the current culture.
        foreach (var card in _all
                     .Where(c => !c.Facts.IsHidden && !_pickerExcluded.Contains(c.Facts.ContentId))
                     .OrderBy(c => c.Facts.Title, StringComparer.CurrentCulture))
        {
            // A game matches if either its title or its alternate title contains the needle,
            // ignoring case.
            if (needle.Length > 0 && !(TitleContains(card.Facts.Title, needle) || TitleContains(card.Facts.AlternateTitle, needle)))
            {
                continue;
            }

            // The checked state comes from _pickerChecked, so checks survive a change of search,
            // and games filtered out of view stay in the set.
            PickerGames.Add(new PickerGameViewModel(card.Facts.ContentId, card.Facts.Title, card.Item.CoverImageUrl,
                _pickerChecked.Contains(card.Facts.ContentId), OnPickerGameChanged));
        }
    }


    /// <summary>تیک هر بازی در انتخاب‌گر، مجموعه‌ی انتخاب و شمارش آن را به‌روز می‌کند.</summary>
    private void OnPickerGameChanged(PickerGameViewModel game)
    {
        // HashSet Add and Remove ignore duplicates and absent ids, so repeated events cannot skew
        // PickerCount.
        if (game.IsChecked)
        {
            _pickerChecked.Add(game.ContentId);
        }
        else
        {
            _pickerChecked.Remove(game.ContentId);
        }
        PickerCount = _pickerChecked.Count;
    }

    /// <summary>کالکشن دستی تازه، بی هیچ بازی از پیش انتخاب‌شده.</summary>
    [RelayCommand]
    private void StartNewManualCollection() => OpenPicker("کالکشن جدید", targetId: null, [], []);

    /// <summary>
    /// انتخاب‌گر را برای افزودن بازی به کالکشن دستی فعال باز می‌کند؛ بازی‌های داخل آن کنار گذاشته می‌شوند.
    /// </summary>
    [RelayCommand]
    private void AddGamesToActiveCollection()
    {
        // Nothing happens when no collection is open or the open collection's GameIds is null.
        var active = _arrangement.Collections.FirstOrDefault(c => c.Id == ActiveCollectionId);
        if (active?.GameIds is { } games)
        {
            OpenPicker($"افزودن بازی به «{active.Name}»", active.Id, games, []);
        }
    }

    /// <summary>
    /// Closing leaves _pickerChecked as it is; the next OpenPicker clears it.
    /// </summary>
    [RelayCommand] private void CancelPicker() => IsPickerOpen = false;

    /// <summary>همه‌ی بازی‌های نمایش‌داده‌شده تیک می‌خورند؛ انتخاب‌های قبلی برداشته نمی‌شوند.</summary>
    [RelayCommand]
    private void PickerSelectShown()
    {
        // Only games currently listed under PickerSearch are checked; the loop runs over a ToList
        // copy of PickerGames.
        foreach (var game in PickerGames.ToList()) { game.IsChecked = true; }
    }

    /// <summary>
    /// بازی‌های انتخاب‌شده را به کالکشن مقصد می‌افزاید یا با آن‌ها کالکشنی دستی با نام داده‌شده می‌سازد.
    /// </summary>
    [RelayCommand]
    private async Task ConfirmPickerAsync()
    {
        // The checked ids are copied once, so later changes to the checks do not affect this save.
        var ids = _pickerChecked.ToList();
        try
        {
            if (PickerTargetId is { } target)
            {
                // With a target and nothing checked, nothing is saved, but the picker still closes
                // and the arrangement reloads.
                if (ids.Count > 0)
                {
                    await _stateService.AddToCollectionAsync(target, ids);
                }
            }
            else
            {
                // The name is validated through CleanCollectionName, but the raw PickerName is
                // what gets passed on. On a blank name, the message is shown and the picker stays
                // open; an empty selection is still allowed.
                if (MyGamesLogic.CleanCollectionName(PickerName).Length == 0)
                {
                    MessageModal.Show("نام کالکشن", "برای کالکشن یک نام بنویسید.", MessageKind.Info, "باشه");
                    return;
                }
                await _stateService.CreateManualCollectionAsync(PickerName, ids);
            }
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            BatchStatus = "کالکشن ذخیره نشد.";
            Trace.TraceWarning($"Collection could not be saved: {ex.Message}");
            return;
        }

        IsPickerOpen = false;
        await ReloadArrangementAsync();
    }

    #region کشیدن و رها کردن

    /// <summary>
    /// رها کردن بازی‌ها روی یک کالکشن دستی، آن‌ها را به عضویت آن کالکشن می‌افزاید.
    /// </summary>
    public async Task DropOnCollectionAsync(string collectionId, IReadOnlyList<int> contentIds)
    {
        // Unknown collections, non-manual collections and empty drops are ignored, which is the
        // same rule AcceptsDrop applies.
        var target = _arrangement.Collections.FirstOrDefault(c => c.Id == collectionId);
        if (target is null || !target.IsManual || contentIds.Count == 0)
        {
            return;
        }

        try
        {
            await _stateService.AddToCollectionAsync(collectionId, contentIds);
            // The status message is set only after the add succeeded.
            BatchStatus = $"{PersianFormat.Number(contentIds.Count)} بازی به «{target.Name}» اضافه شد.";
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            Trace.TraceWarning($"Collection could not be changed: {ex.Message}");
            return;
        }

        await ReloadArrangementAsync();
    }

    /// <summary>
    /// در حالت گزینش، کشیدن یک بازی انتخاب‌شده همه‌ی بازی‌های انتخاب‌شده را می‌برد؛ وگرنه فقط همان بازی را.
    /// </summary>
    public IReadOnlyList<int> DragIdsOf(MyGameCardViewModel card) =>
        IsSelectionMode && _selectedIds.Contains(card.ContentId) ? [.. _selectedIds] : [card.ContentId];

    /// <summary>
    /// فقط کالکشن دستی بازی رهاشده را می‌پذیرد.
    /// </summary>
    public bool AcceptsDrop(string collectionId) =>
        _arrangement.Collections.FirstOrDefault(c => c.Id == collectionId)?.IsManual == true;
    #endregion

    /// <summary>
    /// باز کردن یک کالکشن از کارت آن و رفتن به برگه‌ی «بازی‌ها».
    /// </summary>
    public void OpenCollectionGames(string id)
    {
        // Unlike OpenCollection, this never toggles: the collection stays open even if it was
        // already active.
        ActiveCollectionId = id;
        PersistActiveCollection();
        ShowTab(LibraryTab.Games);
        ApplyFilterAndSort();
    }

    public async Task RenameCollectionAsync(string id, string name)
    {
        // The arrangement is reloaded even after a failed rename, so the card shows whatever name
        // is actually stored.
        try { await _stateService.RenameCollectionAsync(id, name); }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            Trace.TraceWarning($"Collection could not be renamed: {ex.Message}");
        }
        await ReloadArrangementAsync();
    }

    public async Task DeleteCollectionByIdAsync(string id)
    {
        try { await _stateService.DeleteCollectionAsync(id); }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            Trace.TraceWarning($"Collection could not be deleted: {ex.Message}");
            return;
        }
        // The open collection is cleared only when it is the one that was deleted.
        if (ActiveCollectionId == id) { ActiveCollectionId = null; }
        await ReloadArrangementAsync();
    }

    private async Task ReloadArrangementAsync()
    {
        // The order matters: chips and cards are rebuilt from the freshly read arrangement before
        // filtering uses it.
        _arrangement = await _stateService.GetAsync();
        RebuildCollections();
        ApplyFilterAndSort();
    }

    private void FillCollectionOptions(MyGameCardViewModel item)
    {
        // Options are rebuilt on each call; IsMember reflects each collection's GameIds at that
        // moment.
        item.CollectionOptions.Clear();
        foreach (var collection in ManualCollections)
        {
            item.CollectionOptions.Add(new CollectionPickViewModel(
                collection.Id, collection.Name, collection.GameIds.Contains(item.ContentId),
                pick => ToggleMembershipAsync(pick, [item.ContentId])));
        }

        item.HasCollectionOptions = item.CollectionOptions.Count > 0;
    }

    private async Task ToggleMembershipAsync(CollectionPickViewModel pick, IReadOnlyList<int> ids)
    {
        try
        {
            // IsMember decides the direction of the change, and it is flipped only after the state
            // service call succeeds.
            if (pick.IsMember)
            {
                await _stateService.RemoveFromCollectionAsync(pick.Id, ids);
            }
            else
            {
                await _stateService.AddToCollectionAsync(pick.Id, ids);
            }

            pick.IsMember = !pick.IsMember;
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            BatchStatus = "کالکشن به‌روز نشد.";
            Trace.TraceWarning($"Collection could not be changed: {ex.Message}");
            return;
        }

        await ReloadArrangementAsync();
    }

    [RelayCommand]
    private void AddToNewCollection(MyGameCardViewModel? item)
    {
        if (item is null) { return; }
        // The card's menu is closed before the picker opens over it.
        item.IsMenuOpen = false;
        // A new collection from a card starts with that game pre-checked.
        OpenPicker("کالکشن جدید", targetId: null, [], [item.ContentId]);
    }

    [RelayCommand]
    private async Task RemoveFromActiveCollectionAsync(MyGameCardViewModel? item)
    {
        // Does nothing without a card or an open collection.
        if (item is null || ActiveCollectionId is not { } activeCollection) { return; }
        item.IsMenuOpen = false;
        try { await _stateService.RemoveFromCollectionAsync(activeCollection, [item.ContentId]); }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            Trace.TraceWarning($"Collection could not be changed: {ex.Message}");
            return;
        }
        await ReloadArrangementAsync();
    }

    [RelayCommand]
    private void ToggleBulkCollectionMenu()
    {
        // All options start as non-members because the bulk menu only adds games.
        BulkCollectionOptions.Clear();
        foreach (var collection in ManualCollections)
        {
            BulkCollectionOptions.Add(new CollectionPickViewModel(
                collection.Id, collection.Name, false, AddSelectedToCollectionAsync));
        }

        // The menu opens only if it was closed and there is at least one manual collection. With
        // none, it stays closed and the status explains why.
        IsBulkCollectionMenuOpen = !IsBulkCollectionMenuOpen && BulkCollectionOptions.Count > 0;
        if (BulkCollectionOptions.Count == 0)
        {
            BatchStatus = "هنوز کالکشنی نساخته‌اید. در برگه‌ی «کالکشن‌ها» یکی بسازید.";
        }
    }

    private async Task AddSelectedToCollectionAsync(CollectionPickViewModel pick)
    {
        IsBulkCollectionMenuOpen = false;
        // The selection is copied once; an empty selection returns after the menu has already
        // closed.
        var ids = _selectedIds.ToList();
        if (ids.Count == 0) { return; }
        try
        {
            await _stateService.AddToCollectionAsync(pick.Id, ids);
            BatchStatus = $"{PersianFormat.Number(ids.Count)} بازی به «{pick.Name}» اضافه شد.";
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            BatchStatus = "کالکشن به‌روز نشد.";
            Trace.TraceWarning($"Collection could not be changed: {ex.Message}");
            return;
        }
        await ReloadArrangementAsync();
    }

    [RelayCommand]
    private async Task RemoveFromAccountAsync(MyGameCardViewModel? item)
    {
        if (item is null) { return; }
        item.IsMenuOpen = false;
        // The outcome is reported through BatchStatus, either as a success message or as the
        // error's message.
        var result = await _siteLibrary.RemoveAsync(item.ContentId);
        BatchStatus = result.IsSuccess
            ? $"«{item.PrimaryTitle}» از کتابخانه‌ی حساب برداشته شد."
            : result.Error.Message;
    }

    [RelayCommand]
    private async Task SetCardSizeAsync(string? size)
    {
        // A null or unlisted size returns early, which is what the null-forgiving operator below
        // relies on.
        if (Array.IndexOf(MyGamesState.CardSizes, size) < 0) { return; }

        CardSize = size!;
        // The size is applied to the view before the save; a failed save is ignored and the view
        // keeps the new size.
        ApplyFilterAndSort();
        try { await _stateService.SetCardSizeAsync(CardSize); }
        catch (Exception) { }
    }

    #region مخفی کردن بازی

    /// <summary>
    /// حالت مخفی یک بازی را برعکس می‌کند و فهرست را دوباره بار می‌کند؛ پس از مخفی کردن، راهنما نشان داده می‌شود.
    /// </summary>
    [RelayCommand]
    private async Task ToggleHiddenAsync(MyGameCardViewModel? item)
    {
        if (item is null) { return; }
        // Stores the opposite of the card's current hidden flag.
        try { await _stateService.SetHiddenAsync(item.ContentId, !item.IsHidden); }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            _notificationService.ShowLaunchError(item.ContentTitle, "تغییر مخفی‌بودن ذخیره نشد.");
            Trace.TraceWarning($"Hide toggle failed: {ex.Message}");
            return;
        }

        await InitializeAsync();
        // The card object was captured before the reload, so a false IsHidden here means the
        // toggle was a hide, and only then is the tip shown.
        if (!item.IsHidden)
        {
            MessageModal.Show("بازی مخفی شد",
                $"«{item.PrimaryTitle}» از فهرست بازی‌ها مخفی شد.{Environment.NewLine}{Environment.NewLine}" +
                "برای دیدن بازی‌های مخفی‌شده، از دکمه‌ی «فیلتر» گزینه‌ی «مخفی» را انتخاب کنید. برای برگرداندن یک بازی، در همان فهرست از منوی «⋯» آن، «خروج از حالت مخفی» را بزنید.",
                MessageKind.Info, "باشه");
        }
    }

    [RelayCommand]
    private async Task HideSelectedAsync()
    {
        // Each selected game is flipped on its own. A mixed selection of two visible games and one
        // hidden game ends with two hidden and one visible.
        var wanted = SelectedFacts();
        foreach (var fact in wanted)
        {
            await _stateService.SetHiddenAsync(fact.ContentId, !fact.IsHidden);
        }

        // The selection is cleared before the reload; the message uses the count captured in
        // wanted.
        ClearSelection();
        await InitializeAsync();
        MessageModal.Show("وضعیت مخفی‌بودن تغییر کرد",
            $"وضعیت مخفی‌بودن {PersianFormat.Number(wanted.Count)} بازی تغییر کرد.{Environment.NewLine}{Environment.NewLine}" +
            "بازی‌های مخفی‌شده را با گزینه‌ی «مخفی» در منوی «فیلتر» می‌بینید؛ از همان‌جا با «خروج از حالت مخفی» برمی‌گردند.",
            MessageKind.Info, "باشه");
    }
    #endregion

    #region عملیات روی بازی



    [RelayCommand]
    private void OpenInstallFolder(MyGameCardViewModel? item)
    {
        // Only installed games have a folder to open.
        if (item?.Item.InstalledGame is { } installed)
        {
            _management.OpenFolder(installed.InstallPath);
        }
    }

    [RelayCommand]
    private async Task CreateShortcutAsync(MyGameCardViewModel? item)
    {
        // Shortcuts are created only for installed games.
        if (item is null || !item.IsInstalled) { return; }
        await _management.CreateShortcutAsync(item.ContentId, item.ContentTitle);
    }

    [RelayCommand]
    private async Task ChooseCoverAsync(MyGameCardViewModel? item)
    {
        if (item is null) { return; }
        // The file dialog accepts only image extensions, and CheckFileExists rejects paths that do
        // not exist.
        var dialog = new OpenFileDialog
        {
            Title = "انتخاب کاور",
            Filter = "تصویر|*.png;*.jpg;*.jpeg;*.webp;*.bmp",
            CheckFileExists = true
        };
        // ShowDialog returns a nullable bool; cancelling or closing the dialog returns early.
        if (dialog.ShowDialog() != true) { return; }
        await _stateService.SetCustomCoverAsync(item.ContentId, dialog.FileName);
        // The list is reloaded so the card picks up the stored cover.
        await InitializeAsync();
    }

    [RelayCommand]
    private async Task ResetCoverAsync(MyGameCardViewModel? item)
    {
        if (item is null) { return; }
        // Null is passed as the source path here, and the list is reloaded afterwards to show the
        // result.
        await _stateService.SetCustomCoverAsync(item.ContentId, customCoverSourcePath: null);
        await InitializeAsync();
    }
    #endregion
}
