/*
 * Backs one collection card: it holds the id, name, game count and cover list, and turns card
 * actions into calls on the owning MyGamesViewModel, which opens, renames or deletes the
 * collection by id. Renaming takes two steps: StartRename closes the menu, copies Name into
 * RenameText and shows the editor, then commit hides it and passes RenameText to the page, while
 * cancel only hides it.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using GalteNo.Common.Formatting;

namespace GalteNo.UI.ViewModels;

/// <summary>کارت یک کالکشن در گرید «کالکشن‌های من».</summary>
public sealed partial class CollectionCardViewModel : ObservableObject
{
    public CollectionCardViewModel(string id, string name, bool isManual, MyGamesViewModel page)
    {
        Id = id;
        _name = name;
        IsManual = isManual;
        Page = page;
    }

    public string Id { get; }
    public bool IsManual { get; }
    public MyGamesViewModel Page { get; }

    [ObservableProperty] private string _name;
    [ObservableProperty, NotifyPropertyChangedFor(nameof(CountText))] private int _count;
    [ObservableProperty] private IReadOnlyList<string> _covers = [];
    [ObservableProperty] private bool _isRenaming;
    [ObservableProperty] private bool _isMenuOpen;
    [ObservableProperty] private string _renameText = string.Empty;

    public string CountText => Count == 0 ? "خالی" : $"{PersianFormat.Number(Count)} بازی";

    public string KindText => IsManual ? "کالکشن دستی" : "هوشمند · فیلتر ذخیره‌شده";

    /// <summary>
    /// The mosaic grid follows the cover count: 0 or 1 cover gives 1x1, 2 covers give 1 row by 2
    /// columns, and 3 or more give 2x2.
    /// </summary>
    public int MosaicRows => Covers.Count >= 3 ? 2 : 1;
    public int MosaicColumns => Covers.Count > 1 ? 2 : 1;

    /// <summary>
    /// Both mosaic sizes derive from Covers, so they are raised here for bindings.
    /// </summary>
    partial void OnCoversChanged(IReadOnlyList<string> value)
    {
        OnPropertyChanged(nameof(MosaicRows));
        OnPropertyChanged(nameof(MosaicColumns));
    }

    [RelayCommand]
    private void Open() => Page.OpenCollectionGames(Id);

    [RelayCommand]
    private void StartRename()
    {
        IsMenuOpen = false;
        RenameText = Name;
        IsRenaming = true;
    }

    [RelayCommand]
    private async Task CommitRenameAsync()
    {
        // The editor closes before the await, and this class never sets Name from RenameText.
        IsRenaming = false;
        await Page.RenameCollectionAsync(Id, RenameText);
    }

    [RelayCommand]
    private void CancelRename() => IsRenaming = false;

    [RelayCommand]
    private void ToggleMenu() => IsMenuOpen = !IsMenuOpen;

    [RelayCommand]
    private async Task DeleteAsync()
    {
        IsMenuOpen = false;
        await Page.DeleteCollectionByIdAsync(Id);
    }
}
