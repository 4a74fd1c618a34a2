using CommunityToolkit.Mvvm.ComponentModel;

namespace GalteNo.UI.ViewModels;

/// <summary>
/// One genre chip of the library's facet filter: its value, how many games carry it, and whether
/// it is switched on. Switching it tells the page.
/// </summary>
public sealed partial class FacetChipViewModel : ObservableObject
{
    private readonly Action<FacetChipViewModel> _changed;

    public FacetChipViewModel(string value, int count, bool isOn, Action<FacetChipViewModel> changed)
    {
        Value = value;
        Count = count;
        // Set through the field so construction raises no change notice.
        _isOn = isOn;
        _changed = changed;
    }

    public string Value { get; }
    public int Count { get; }

    [ObservableProperty] private bool _isOn;

    partial void OnIsOnChanged(bool value) => _changed(this);
}
