/*
 * Holds one chip's fixed id, name and owning page, plus an observable count and active flag that
 * bindings follow when they are set.
 */
using CommunityToolkit.Mvvm.ComponentModel;

namespace GalteNo.UI.ViewModels;

/// <summary>یک چیپ در نوار کالکشن‌های بالای صفحه.</summary>
public sealed partial class CollectionChipViewModel : ObservableObject
{
    public CollectionChipViewModel(string id, string name, MyGamesViewModel page)
    {
        Id = id;
        Name = name;
        Page = page;
    }

    public string Id { get; }
    public string Name { get; }
    public MyGamesViewModel Page { get; }

    [ObservableProperty] private int _count;
    [ObservableProperty] private bool _isActive;
}
