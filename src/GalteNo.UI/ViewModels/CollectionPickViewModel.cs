using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace GalteNo.UI.ViewModels;

/// <summary>
/// یک سطر در فهرستِ الحاق به کالکشن: نام کالکشن و تیک انتخاب.
/// </summary>
public sealed partial class CollectionPickViewModel : ObservableObject
{
    /// <summary>
    /// The toggle callback receives this row so the owning page can update IsMember and the
    /// collection together.
    /// </summary>
    private readonly Func<CollectionPickViewModel, Task> _toggle;

    public CollectionPickViewModel(string id, string name, bool isMember, Func<CollectionPickViewModel, Task> toggle)
    {
        Id = id;
        Name = name;
        // Set through the field so construction raises no change notice.
        _isMember = isMember;
        _toggle = toggle;
    }

    public string Id { get; }
    public string Name { get; }

    [ObservableProperty] private bool _isMember;

    [RelayCommand]
    private Task ToggleAsync() => _toggle(this);
}
