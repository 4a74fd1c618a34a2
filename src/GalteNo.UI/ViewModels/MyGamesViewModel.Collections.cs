/*
 * Manages the user's game collections and the per-game card actions in the MyGames view. The saved
 * arrangement is cached in _arrangement, and the collection chips and cards are built from it.
 * Most collection changes follow the same path: call _stateService, then ReloadArrangementAsync,
 * which re-reads the arrangement, rebuilds the chips and cards, and reapplies filter and sort. The
 * game picker keeps its state in _pickerExcluded, _pickerChecked and PickerCount. OpenPicker
 * resets that state, RebuildPickerGames and OnPickerGameChanged read and update it, and
 * ConfirmPickerAsync consumes it. Hide, cover, shortcut, install-folder, account-removal and
 * card-size commands act on single cards or on the current selection.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.Linq;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Win32;
using GalteNo.AppServices;
using GalteNo.Common.Formatting;
using GalteNo.Domain.Library;
using GalteNo.Domain.Installation;
using GalteNo.UI.Services;
using GalteNo.UI.Views.Modal;

namespace GalteNo.UI.ViewModels;

/// <summary>
/// MyGames workspace: batch selection, filters, sorting, per-game actions and the
/// hiding-the-hidden confirmation.
/// </summary>
public sealed partial class MyGamesViewModel
{
    /// <summary>
    /// Clears and refills both the chip list and the card list from _arrangement, one chip and one
    /// card per collection, in the arrangement's order. Each chip is marked active when its id
    /// equals ActiveCollectionId.
    /// </summary>
    private void RebuildCollections()
    {
        Collections.Clear();
        CollectionCards.Clear();
        foreach (var collection in _arrangement.Collections)
        {
            Collections.Add(new CollectionChipViewModel(collection.Id, collection.Name, this)
            {
                IsActive = collection.Id == ActiveCollectionId,
            });
            CollectionCards.Add(new CollectionCardViewModel(collection.Id, collection.Name, collection.IsManual, this));
        }

        // The computed properties depend on the rebuilt lists, so bindings must be told to re-read
        // them; HasNoCollections, for example, reads CollectionCards.Count.
        OnPropertyChanged(nameof(HasCollections));
        OnPropertyChanged(nameof(HasNoCollections));
        OnPropertyChanged(nameof(ActiveCollectionIsManual));
    }

    public bool HasNoCollections => CollectionCards.Count == 0;

    /// <summary>
    /// Manual collections are those whose definition reports IsManual; these are the only ones that
    /// accept added or dropped games.
    /// </summary>
    private IEnumerable<CollectionDefinition> ManualCollections => _arrangement.Collections.Where(c => c.IsManual);

    /// <summary>Refreshes each chip's game count and cover previews against the current library.</summary>
    private void RefreshCollectionCounts()
    {
        // Snapshots the facts once so every collection is evaluated against the same library
        // state.
        var facts = _all.Select(c => c.Facts).ToList();
        foreach (var chip in Collections)
        {
            var collection = _arrangement.Collections.FirstOrDefault(c => c.Id == chip.Id);
            // A chip whose definition is no longer in the arrangement is skipped and keeps its
            // previous count.
            if (collection is null)
            {
                continue;
            }

            // The count is whatever the collection's rule or member list selects from the library,
            // sorted by title so the cover previews follow title order.
            var shown = MyGamesLogic.ApplyCollection(facts, collection, MyGamesSort.Title);
            chip.Count = shown.Count;
            chip.IsActive = chip.Id == ActiveCollectionId;

            var card = CollectionCards.FirstOrDefault(c => c.Id == chip.Id);
            if (card is not null)
            {
                card.Count = shown.Count;
                // Takes the first four non-blank cover URLs, looking each shown game up in _all by
                // ContentId. For example, six matches where two have no cover yield four previews;
                // three matches with one blank yield two.
                card.Covers = shown
                    .Select(m => _all.FirstOrDefault(g => g.Facts.ContentId == m.ContentId)?.Item.CoverImageUrl)
                    .Where(url => !string.IsNullOrWhiteSpace(url))
                    .Select(url => url!)
                    .Take(4)
                    .ToList();
            }
        }
    }

    private void PersistActiveCollection()
    {
        // Captures the id before the background task starts, so a later change to
        // ActiveCollectionId cannot alter the value being saved.
        var id = ActiveCollectionId;
        // Saving runs off the calling thread and is not awaited; any exception is ignored, so the
        // in-memory choice stands whether or not it was stored.
        _ = Task.Run(async () =>
        {
            try
            {
                await _stateService.SetActiveCollectionAsync(id);
            }
            catch (Exception)
            {
            }
        });
    }

    /// <summary>Clicking a collection chip opens it; clicking the open one again goes back to all games.</summary>
    [RelayCommand]
    private void OpenCollection(string? id)
    {
        // Toggle rule: with "a" active, clicking "a" gives null (all games) and clicking "b" gives
        // "b". A null id always gives null.
        ActiveCollectionId = id is not null && id != ActiveCollectionId ? id : null;
        PersistActiveCollection();
        ApplyFilterAndSort();
    }

    [RelayCommand]
    private void ExitCollection()
    {
        // Unlike OpenCollection, this always returns to all games regardless of which chip is
        // active.
        ActiveCollectionId = null;
        PersistActiveCollection();
        ApplyFilterAndSort();
    }

    [RelayCommand]
    private void StartNewCollection()
    {
        // Clears any name left from an earlier attempt before the dialog opens.
        NewCollectionName = string.Empty;
        IsNewCollectionOpen = true;
    }

    [RelayCommand]
    private void CancelNewCollection() => IsNewCollectionOpen = false;

    /// <summary>Creates a collection whose filter is the current one, then opens it.</summary>
    [RelayCommand]
    private async Task ConfirmNewCollectionAsync()
    {
        // Blank or whitespace-only names are ignored and the dialog stays open.
        var name = NewCollectionName.Trim();
        if (name.Length == 0)
        {
            return;
        }

        var active = _arrangement.Collections.FirstOrDefault(c => c.Id == ActiveCollectionId);
        // The new collection inherits the active collection's saved filter if there is one,
        // otherwise the current filter value as text.
        var filter = active?.Filter ?? Filter.ToString();
        // Typed search text wins over the active collection's search. For example, SearchText "
        // zelda " gives "zelda"; an empty box falls back to the active collection's search, which
        // may be null.
        var search = !string.IsNullOrWhiteSpace(SearchText) ? SearchText.Trim() : active?.Search;

        // The last argument is the game-id list; null makes this a rule-based collection rather
        // than a manual one.
        var collection = new CollectionDefinition(Guid.NewGuid().ToString("N"), name, filter, search, null);
        try
        {
            // Both the save and the active-id change must succeed before any UI state changes. On
            // failure the dialog stays open and a status message is shown.
            await _stateService.SaveCollectionAsync(collection);
            await _stateService.SetActiveCollectionAsync(collection.Id);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            BatchStatus = "مجموعه ذخیره نشد.";
            Trace.TraceWarning($"Collection could not be saved: {ex.Message}");
            return;
        }

        IsNewCollectionOpen = false;
        // The search is now stored inside the collection, so the box is cleared to avoid filtering
        // the collection's results twice.
        SearchText = string.Empty;
        ActiveCollectionId = collection.Id;

        // Re-reads the arrangement so the new definition is available to RebuildCollections and
        // ApplyFilterAndSort.
        _arrangement = await _stateService.GetAsync();
        RebuildCollections();
        ApplyFilterAndSort();
    }

    [RelayCommand]
    private async Task DeleteActiveCollectionAsync()
    {
        var id = ActiveCollectionId;
        if (id is null)
        {
            return;
        }

        try
        {
            // On failure the warning is only traced; the collection stays active and nothing is
            // reloaded.
            await _stateService.DeleteCollectionAsync(id);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            Trace.TraceWarning($"Collection could not be deleted: {ex.Message}");
            return;
        }

        ActiveCollectionId = null;
        _arrangement = await _stateService.GetAsync();
        RebuildCollections();
        ApplyFilterAndSort();
    }

    public bool PickerNeedsName => PickerTargetId is null;

    /// <summary>
    /// Example: no target and PickerCount 0 gives the create-empty text; no target and 3 checked
    /// gives the create text with the formatted 3; with a target it is the add text with the count.
    /// </summary>
    public string PickerConfirmText
        => PickerTargetId is null
            ? PickerCount <= 0 ? "ساخت کالکشن خالی" : $"ساخت کالکشن ({PersianFormat.Number(PickerCount)} بازی)"
            : $"افزودن {PersianFormat.Number(PickerCount)} بازی";

    /// <summary>Opens the picker. <paramref name="targetId"/> is null when it creates a NEW collection.</summary>
    private void OpenPicker(string title, string? targetId, IEnumerable<int> alreadyIn, IEnumerable<int> preChecked)
    {
        PickerTitle = title;
        PickerTargetId = targetId;
        PickerName = string.Empty;
        // Games already in the target collection are excluded from the list entirely. Pre-checked
        // ids that fall in that set are dropped, so PickerCount counts only selectable games.
        _pickerExcluded = alreadyIn.ToHashSet();
        _pickerChecked.Clear();
        foreach (var id in preChecked.Where(id => !_pickerExcluded.Contains(id)))
        {
            _pickerChecked.Add(id);
        }

        PickerCount = _pickerChecked.Count;
        PickerSearch = string.Empty;
        // Rebuilt explicitly after the search is reset, so the list starts from the full,
        // unfiltered set.
        RebuildPickerGames();
        IsPickerOpen = true;
    }

    private void RebuildPickerGames()
    {
        PickerGames.Clear();
        var search = PickerSearch.Trim();
        // Hidden games and excluded games are never offered. The remaining games are ordered by
        // title using the current culture's comparison.
        foreach (var card in _all.Where(c => !c.Facts.IsHidden && !_pickerExcluded.Contains(c.Facts.ContentId))
                                 .OrderBy(c => c.Facts.Title, StringComparer.CurrentCulture))
        {
            // A game stays in the list when the trimmed search is empty or appears, ignoring case,
            // in its title or alternate title; a null alternate title counts as no match.
            if (search.Length > 0
                && !(card.Facts.Title.Contains(search, StringComparison.OrdinalIgnoreCase)
                    || (card.Facts.AlternateTitle?.Contains(search, StringComparison.OrdinalIgnoreCase) ?? false)))
            {
                continue;
            }

            // Checked state comes from _pickerChecked rather than from the list, so checks made
            // earlier survive when a new search rebuilds the list.
            PickerGames.Add(new PickerGameViewModel(
                card.Facts.ContentId,
                card.Facts.Title,
                card.Item.CoverImageUrl,
                _pickerChecked.Contains(card.Facts.ContentId),
                OnPickerGameChanged));
        }
    }

    /// <summary>
    /// Callback passed to each PickerGameViewModel. Keeps the checked-id set and the confirm
    /// button's count in step with each checkbox; the set ignores duplicate adds and missing
    /// removes.
    /// </summary>
    private void OnPickerGameChanged(PickerGameViewModel game)
    {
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

    [RelayCommand]
    private void StartNewManualCollection()
        => OpenPicker("کالکشن جدید", null, Array.Empty<int>(), Array.Empty<int>());

    [RelayCommand]
    private void AddGamesToActiveCollection()
    {
        // Only manual collections carry a game-id list. A null list means the collection is
        // rule-based (or missing), so nothing can be added to it by hand.
        var collection = _arrangement.Collections.FirstOrDefault(c => c.Id == ActiveCollectionId);
        if (collection?.GameIds is null)
        {
            return;
        }

        OpenPicker($"افزودن بازی به «{collection.Name}»", collection.Id, collection.GameIds, Array.Empty<int>());
    }

    [RelayCommand]
    private void CancelPicker() => IsPickerOpen = false;

    /// <summary>Checks every game currently shown by the search.</summary>
    [RelayCommand]
    private void PickerSelectShown()
    {
        // Checks only the games the current search leaves in the list. Each change reaches
        // _pickerChecked through OnPickerGameChanged, and checks already made on games outside the
        // search are kept.
        foreach (var game in PickerGames.ToList())
        {
            game.IsChecked = true;
        }
    }

    [RelayCommand]
    private async Task ConfirmPickerAsync()
    {
        // Copies the set before any await so later checkbox changes cannot alter what gets saved.
        var picked = _pickerChecked.ToList();
        try
        {
            if (PickerTargetId is { } targetId)
            {
                // With a target and nothing picked, no call is made, but the picker still closes
                // and reloads.
                if (picked.Count > 0)
                {
                    await _stateService.AddToCollectionAsync(targetId, picked);
                }
            }
            else
            {
                // The name is validated in its cleaned form. An empty result keeps the picker
                // open, while an empty pick list is allowed and creates an empty collection.
                if (MyGamesLogic.CleanCollectionName(PickerName).Length == 0)
                {
                    MessageModal.Show("نام کالکشن", "برای کالکشن یک نام بنویسید.", MessageKind.Info, "باشه");
                    return;
                }

                await _stateService.CreateManualCollectionAsync(PickerName, picked);
            }
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            BatchStatus = "کالکشن ذخیره نشد.";
            Trace.TraceWarning($"Collection could not be saved: {ex.Message}");
            return;
        }

        IsPickerOpen = false;
        // The picker closes only after a successful save; a failure leaves it open with a status
        // message.
        await ReloadArrangementAsync();
    }

    /// <summary>Saves the dragged games into a MANUAL collection.</summary>
    public async Task DropOnCollectionAsync(string collectionId, IReadOnlyList<int> contentIds)
    {
        var target = _arrangement.Collections.FirstOrDefault(c => c.Id == collectionId);
        // Drops onto rule-based or unknown collections, and drops carrying no ids, are ignored.
        // This matches what AcceptsDrop reports.
        if (target is null || !target.IsManual || contentIds.Count == 0)
        {
            return;
        }

        try
        {
            await _stateService.AddToCollectionAsync(collectionId, contentIds);
            BatchStatus = $"{PersianFormat.Number(contentIds.Count)} بازی به «{target.Name}» اضافه شد.";
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            Trace.TraceWarning($"Collection could not be changed: {ex.Message}");
            return;
        }

        await ReloadArrangementAsync();
    }

    /// <summary>What dragging this card carries: the whole selection when in selection mode and selected, otherwise the card alone.</summary>
    public IReadOnlyList<int> DragIdsOf(MyGameCardViewModel card)
        => IsSelectionMode && _selectedIds.Contains(card.ContentId)
            ? _selectedIds.ToList()
            : new List<int> { card.ContentId };

    /// <summary>Dropping is only meaningful onto a manual collection.</summary>
    public bool AcceptsDrop(string collectionId)
        => _arrangement.Collections.FirstOrDefault(c => c.Id == collectionId)?.IsManual ?? false;

    /// <summary>Opening a collection from the Collections tab shows its games.</summary>
    public void OpenCollectionGames(string id)
    {
        // Sets the id directly instead of toggling as OpenCollection does, then switches to the
        // games tab before reapplying filter and sort.
        ActiveCollectionId = id;
        PersistActiveCollection();
        ShowTab(LibraryTab.Games);
        ApplyFilterAndSort();
    }

    /// <summary>Renames a collection from the Collections tab.</summary>
    public async Task RenameCollectionAsync(string id, string name)
    {
        try
        {
            await _stateService.RenameCollectionAsync(id, name);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            Trace.TraceWarning($"Collection could not be renamed: {ex.Message}");
        }

        // Reloads even after a failed rename, so the displayed name returns to whatever is
        // actually saved.
        await ReloadArrangementAsync();
    }

    /// <summary>Deletes a collection from the Collections tab; its games stay in the library.</summary>
    public async Task DeleteCollectionByIdAsync(string id)
    {
        try
        {
            await _stateService.DeleteCollectionAsync(id);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            Trace.TraceWarning($"Collection could not be deleted: {ex.Message}");
            return;
        }

        // The view leaves the collection only when the deleted one is the collection currently
        // open.
        if (ActiveCollectionId == id)
        {
            ActiveCollectionId = null;
        }

        await ReloadArrangementAsync();
    }

    /// <summary>Re-reads the saved arrangement and redraws everything built from it.</summary>
    private async Task ReloadArrangementAsync()
    {
        _arrangement = await _stateService.GetAsync();
        RebuildCollections();
        ApplyFilterAndSort();
    }

    /// <summary>Fills a card's manual-collection toggles from the saved arrangement.</summary>
    private void FillCollectionOptions(MyGameCardViewModel item)
    {
        // Offers one toggle per manual collection, pre-set to whether this card's game is already
        // a member.
        item.CollectionOptions.Clear();
        foreach (var collection in ManualCollections)
        {
            item.CollectionOptions.Add(new CollectionPickViewModel(
                collection.Id,
                collection.Name,
                collection.GameIds.Contains(item.ContentId),
                pick => ToggleMembershipAsync(pick, [item.ContentId])));
        }

        // False when there are no manual collections, so the card can hide its collection options.
        item.HasCollectionOptions = item.CollectionOptions.Count > 0;
    }

    private async Task ToggleMembershipAsync(CollectionPickViewModel pick, IReadOnlyList<int> ids)
    {
        try
        {
            // Decides add or remove from the toggle's current state.
            if (pick.IsMember)
            {
                await _stateService.RemoveFromCollectionAsync(pick.Id, ids);
            }
            else
            {
                await _stateService.AddToCollectionAsync(pick.Id, ids);
            }

            // Flipped only after the service call succeeds; on failure the toggle keeps its old
            // state and a status message is shown.
            pick.IsMember = !pick.IsMember;
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            BatchStatus = "کالکشن به\u200Cروز نشد.";
            Trace.TraceWarning($"Collection could not be changed: {ex.Message}");
            return;
        }

        await ReloadArrangementAsync();
    }

    /// <summary>Opens the picker for a new collection with this one game already checked.</summary>
    [RelayCommand]
    private void AddToNewCollection(MyGameCardViewModel? item)
    {
        if (item is null)
        {
            return;
        }

        item.IsMenuOpen = false;
        OpenPicker("کالکشن جدید", null, Array.Empty<int>(), [item.ContentId]);
    }

    [RelayCommand]
    private async Task RemoveFromActiveCollectionAsync(MyGameCardViewModel? item)
    {
        if (item is not { } target || ActiveCollectionId is not { } collectionId)
        {
            return;
        }

        target.IsMenuOpen = false;
        try
        {
            await _stateService.RemoveFromCollectionAsync(collectionId, [target.ContentId]);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            Trace.TraceWarning($"Collection could not be changed: {ex.Message}");
            return;
        }

        await ReloadArrangementAsync();
    }

    /// <summary>Opens the bulk box's collection dropdown: one toggle per manual collection.</summary>
    [RelayCommand]
    private void ToggleBulkCollectionMenu()
    {
        // Rebuilt on every call so the options match the current manual collections. Each starts
        // unchecked because the selected games may be only partly in a collection.
        BulkCollectionOptions.Clear();
        foreach (var collection in ManualCollections)
        {
            BulkCollectionOptions.Add(new CollectionPickViewModel(
                collection.Id, collection.Name, false, AddSelectedToCollectionAsync));
        }

        // Opens only when the menu was closed and at least one manual collection exists; a second
        // call closes it.
        IsBulkCollectionMenuOpen = !IsBulkCollectionMenuOpen && BulkCollectionOptions.Count > 0;
        if (BulkCollectionOptions.Count == 0)
        {
            // With no manual collections the menu stays closed and the status line tells the user
            // to create one first.
            BatchStatus = "هنوز کالکشنی نساخته\u200Cاید. در برگه\u200Cی «کالکشن\u200Cها» یکی بسازید.";
        }
    }

    /// <summary>Adds every selected game to one manual collection; existing members are kept.</summary>
    private async Task AddSelectedToCollectionAsync(CollectionPickViewModel pick)
    {
        // The menu closes before the selection is checked, so picking an option with nothing
        // selected just closes it.
        IsBulkCollectionMenuOpen = false;
        var ids = _selectedIds.ToList();
        if (ids.Count == 0)
        {
            return;
        }

        try
        {
            // Adding to a collection that already holds some of these games keeps the existing
            // members.
            await _stateService.AddToCollectionAsync(pick.Id, ids);
            BatchStatus = $"{PersianFormat.Number(ids.Count)} بازی به «{pick.Name}» اضافه شد.";
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            BatchStatus = "کالکشن به\u200Cروز نشد.";
            Trace.TraceWarning($"Collection could not be changed: {ex.Message}");
            return;
        }

        await ReloadArrangementAsync();
    }

    [RelayCommand]
    private async Task RemoveFromAccountAsync(MyGameCardViewModel? item)
    {
        if (item is null)
        {
            return;
        }

        item.IsMenuOpen = false;
        // Removal runs through the site library and reports its outcome; on failure the status
        // line shows the error's message. No reload is done here.
        var outcome = await _siteLibrary.RemoveAsync(item.ContentId);
        BatchStatus = outcome.IsSuccess
            ? $"«{item.PrimaryTitle}» از کتابخانه\u200Cی حساب برداشته شد."
            : outcome.Error.Message;
    }

    [RelayCommand]
    private async Task SetCardSizeAsync(string size)
    {
        // Only sizes listed in MyGamesState.CardSizes are accepted; anything else is ignored.
        if (Array.IndexOf(MyGamesState.CardSizes, size) < 0)
        {
            return;
        }

        // The new size is applied to the view before saving, so the change is visible even if the
        // save fails.
        CardSize = size;
        ApplyFilterAndSort();
        try
        {
            await _stateService.SetCardSizeAsync(CardSize);
        }
        catch (Exception)
        {
            // The UI already shows the choice; it returns to the last saved one on the next launch.
        }
    }

    [RelayCommand]
    private async Task ToggleHiddenAsync(MyGameCardViewModel? item)
    {
        if (item is null)
        {
            return;
        }

        try
        {
            // Stores the opposite of the card's current hidden flag. On failure a notification is
            // shown and nothing is reloaded.
            await _stateService.SetHiddenAsync(item.ContentId, !item.IsHidden);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            _notificationService.ShowLaunchError(item.ContentTitle, "تغییر مخفی\u200Cبودن ذخیره نشد.");
            Trace.TraceWarning($"Hide toggle failed: {ex.Message}");
            return;
        }

        // A full reinitialize reloads the library so the card leaves, or returns to, the visible
        // list.
        await InitializeAsync();
        // The help message explaining how to find hidden games appears only when the card passed
        // in reported not hidden, that is, when this call hid it.
        if (!item.IsHidden)
        {
            MessageModal.Show(
                "بازی مخفی شد",
                $"«{item.PrimaryTitle}» از فهرست بازی\u200Cها مخفی شد.{Environment.NewLine}{Environment.NewLine}"
                + "برای دیدن بازی\u200Cهای مخفی\u200Cشده، از دکمه\u200Cی «فیلتر» گزینه\u200Cی «مخفی» را انتخاب کنید. "
                + "برای برگرداندن یک بازی، در همان فهرست از منوی «⋯» آن، «خروج از حالت مخفی» را بزنید.",
                MessageKind.Info,
                "باشه");
        }
    }

    [RelayCommand]
    private async Task HideSelectedAsync()
    {
        var wanted = SelectedFacts();
        foreach (var facts in wanted)
        {
            // Each selected game's flag is flipped on its own. In a mixed selection, visible games
            // become hidden and hidden games become visible.
            await _stateService.SetHiddenAsync(facts.ContentId, !facts.IsHidden);
        }

        // The selection is cleared before reinitializing, so no stale ids remain after the reload.
        ClearSelection();
        await InitializeAsync();
        MessageModal.Show(
            "وضعیت مخفی\u200Cبودن تغییر کرد",
            $"وضعیت مخفی\u200Cبودن {PersianFormat.Number(wanted.Count)} بازی تغییر کرد.{Environment.NewLine}{Environment.NewLine}"
            + "بازی\u200Cهای مخفی\u200Cشده را با گزینه\u200Cی «مخفی» در منوی «فیلتر» می\u200Cبینید؛ از همان\u200Cجا با «خروج از حالت مخفی» برمی\u200Cگردند.",
            MessageKind.Info,
            "باشه");
    }

    [RelayCommand]
    private void OpenInstallFolder(MyGameCardViewModel? item)
    {
        // Only installed games have a folder to open; other cards do nothing.
        if (item?.Item.InstalledGame is { } installed)
        {
            _management.OpenFolder(installed.InstallPath);
        }
    }

    [RelayCommand]
    private async Task CreateShortcutAsync(MyGameCardViewModel? item)
    {
        // Shortcuts are created only for installed games.
        if (item is not null && item.IsInstalled)
        {
            await _management.CreateShortcutAsync(item.ContentId, item.ContentTitle);
        }
    }

    [RelayCommand]
    private async Task ChooseCoverAsync(MyGameCardViewModel? item)
    {
        if (item is null)
        {
            return;
        }

        var dialog = new OpenFileDialog
        {
            Title = "انتخاب کاور",
            Filter = "تصویر|*.png;*.jpg;*.jpeg;*.webp;*.bmp",
            CheckFileExists = true
        };
        // ShowDialog returns a nullable bool, so both cancellation and a null result stop here.
        if (dialog.ShowDialog() != true)
        {
            return;
        }

        // Saves the chosen file path as the custom cover, then reinitializes so every card shows
        // it.
        await _stateService.SetCustomCoverAsync(item.ContentId, dialog.FileName);
        await InitializeAsync();
    }

    [RelayCommand]
    private async Task ResetCoverAsync(MyGameCardViewModel? item)
    {
        if (item is null)
        {
            return;
        }

        // Passing null clears the custom cover, so the game falls back to its default cover image.
        await _stateService.SetCustomCoverAsync(item.ContentId, null);
        await InitializeAsync();
    }

}
