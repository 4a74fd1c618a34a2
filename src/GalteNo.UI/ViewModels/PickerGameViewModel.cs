using CommunityToolkit.Mvvm.ComponentModel;

namespace GalteNo.UI.ViewModels;

/// <summary>One game in the collection picker, with its tick. Ticking it tells the page.</summary>
public sealed partial class PickerGameViewModel : ObservableObject
{
    private readonly Action<PickerGameViewModel> _changed;

    public PickerGameViewModel(int contentId, string title, string? coverUrl, bool isChecked, Action<PickerGameViewModel> changed)
    {
        ContentId = contentId;
        Title = title;
        CoverUrl = coverUrl;
        // Set through the field so construction raises no change notice.
        _isChecked = isChecked;
        _changed = changed;
    }

    public int ContentId { get; }
    public string Title { get; }
    public string? CoverUrl { get; }

    [ObservableProperty] private bool _isChecked;

    partial void OnIsCheckedChanged(bool value) => _changed(this);
}
