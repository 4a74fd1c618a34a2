/*
 * Holds the observable state for collection selection, the game picker and the bulk collection
 * menu, plus the partial hooks that run when generated properties change. Tab changes publish a
 * message. Search, filter and sort changes rerun ApplyFilterAndSort, and filter, sort and
 * view-mode changes also save preferences. The attributes make the generated setters also raise
 * notifications for the computed properties that depend on each field.
 */
using System.Windows;
using System.Windows.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using GalteNo.Api;
using GalteNo.AppServices;
using GalteNo.AppServices.Messages;
using GalteNo.Common;
using GalteNo.Domain;
using GalteNo.Domain.Library;
using GalteNo.Download;
using GalteNo.Installation;
using GalteNo.Storage;
using Wpf.Ui.Controls;

namespace GalteNo.UI.ViewModels;

public sealed partial class MyGamesViewModel : ObservableObject
{
    /// <summary>
    /// A count change also re-notifies ShowExternalFilter, so the filter's visibility follows the
    /// count.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ShowExternalFilter))]
    private int _externalCount;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ShowHiddenFilter))]
    private int _hiddenCount;

    /// <summary>
    /// Setting or clearing the active collection re-notifies each listed filter-active flag, so the
    /// UI re-evaluates which filter button is highlighted.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasActiveCollection))]
    [NotifyPropertyChangedFor(nameof(IsAllFilterActive))]
    [NotifyPropertyChangedFor(nameof(IsInstalledFilterActive))]
    [NotifyPropertyChangedFor(nameof(IsDownloadedFilterActive))]
    [NotifyPropertyChangedFor(nameof(IsDownloadingFilterActive))]
    [NotifyPropertyChangedFor(nameof(IsFavoritesFilterActive))]
    [NotifyPropertyChangedFor(nameof(IsNeedsUpdateFilterActive))]
    [NotifyPropertyChangedFor(nameof(IsNeverPlayedFilterActive))]
    [NotifyPropertyChangedFor(nameof(IsMissingFilterActive))]
    [NotifyPropertyChangedFor(nameof(IsExternalFilterActive))]
    [NotifyPropertyChangedFor(nameof(IsHiddenFilterActive))]
    [NotifyPropertyChangedFor(nameof(IsAccountFilterActive))]
    [NotifyPropertyChangedFor(nameof(ActiveCollectionIsManual))]
    private string? _activeCollectionId;

    [ObservableProperty]
    private bool _isNewCollectionOpen;

    [ObservableProperty]
    private bool _isPickerOpen;

    /// <summary>
    /// The confirm text depends on the count, so it is re-notified with it.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(PickerConfirmText))]
    private int _pickerCount;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(PickerNeedsName))]
    private string? _pickerTargetId;

    [ObservableProperty]
    private bool _isBulkCollectionMenuOpen;

    partial void OnSelectedTabChanged(LibraryTab value)
    {
        // Broadcast a view-state event.
        _messenger.Publish(new LibraryTabChangedMessage(value.ToString()));
    }

    partial void OnSearchTextChanged(string value)
    {
        // Natural search flow: typing opens the field if the user hasn't already.
        if (!string.IsNullOrWhiteSpace(value))
            IsSearchOpen = true;

        // Filtering reruns on every edit, including when the text is cleared; clearing leaves the
        // search field open.
        ApplyFilterAndSort();
    }

    partial void OnFilterChanged(MyGamesFilter value)
    {
        ApplyFilterAndSort();
        // Unlike search text, filter changes are saved as well as applied.
        PersistPreferences();
    }

    partial void OnSortChanged(MyGamesSort value)
    {
        ApplyFilterAndSort();
        PersistPreferences();
    }

    /// <summary>
    /// View mode changes are saved without rerunning the filter.
    /// </summary>
    partial void OnViewModeChanged(MyGamesViewMode value) => PersistPreferences();

    partial void OnYearFromTextChanged(string value) => FacetsChanged();
    partial void OnYearToTextChanged(string value) => FacetsChanged();

    partial void OnPickerSearchChanged(string value)
    {
        // Only the picker's game list is rebuilt; the main library view is not refiltered.
        RebuildPickerGames();
    }
}
