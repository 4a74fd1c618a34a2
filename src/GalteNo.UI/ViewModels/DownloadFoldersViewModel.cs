using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Win32;
using GalteNo.AppServices;

namespace GalteNo.UI.ViewModels;

/// <summary>
/// The "folders" list: every place downloads end up, with free/total space
/// and a Persian count. The user can add a folder, make one the default, or
/// remove one.
/// </summary>
public sealed partial class DownloadFoldersViewModel : ObservableObject
{
    private readonly IDownloadFoldersService _service;

    public DownloadFoldersViewModel(IDownloadFoldersService service)
    {
        _service = service;
    }

    /// <summary>
    /// Model-owned list for the view.
    /// </summary>
    public ObservableCollection<DownloadFolderItemViewModel> Folders { get; } = new();

    /// <summary>
    /// Reloads the folder list.
    /// </summary>
    public async Task InitializeAsync()
    {
        var folders = await _service.GetAsync();
        // Rebuilt in place instead of replaced, because Folders is get-only and the view stays
        // bound to this one collection.
        Folders.Clear();
        foreach (var folder in folders)
        {
            Folders.Add(new DownloadFolderItemViewModel(folder));
        }
    }

    [ObservableProperty]
    private string _message = string.Empty;

    /// <summary>
    /// Lets the user choose another folder and adds it to the list.
    /// </summary>
    [RelayCommand]
    private async Task AddAsync()
    {
        var dialog = new OpenFolderDialog { Title = "پوشه‌ی دانلودِ تازه" };
        // ShowDialog returns bool?; null and false both mean cancel, so nothing is added.
        if (dialog.ShowDialog() != true)
        {
            return;
        }

        var result = await _service.AddAsync(dialog.FolderName);
        // The result message is set before the reload, so it stays visible after the list is
        // rebuilt.
        Message = result.IsSuccess
            ? "پوشه اضافه شد. هنگام دانلود می‌توانید آن را انتخاب کنید."
            : result.Error.Message;
        // Reloaded even on failure so rows show the service's current state, not the view's guess.
        await InitializeAsync();
    }

    /// <summary>
    /// Makes a folder the default download destination.
    /// </summary>
    [RelayCommand]
    private async Task MakePrimaryAsync(DownloadFolderItemViewModel? item)
    {
        // The command parameter comes from the binding and can be null; a null row is ignored.
        if (item is null)
        {
            return;
        }

        // Folders are identified by path, so the row object itself is not passed to the service.
        var result = await _service.SetPrimaryAsync(item.Path);
        Message = result.IsSuccess
            ? "از این به بعد دانلودهای تازه به‌طور پیش‌فرض در این پوشه ذخیره می‌شوند."
            : result.Error.Message;
        await InitializeAsync();
    }

    /// <summary>
    /// Removes a folder from the list.
    /// </summary>
    [RelayCommand]
    private async Task RemoveAsync(DownloadFolderItemViewModel? item)
    {
        if (item is null)
        {
            return;
        }

        // The success text says the folder and its files stay on disk; only the list entry is
        // dropped.
        var result = await _service.RemoveAsync(item.Path);
        Message = result.IsSuccess
            ? "از فهرست برداشته شد؛ پوشه و محتوایش روی دیسک سر جایشان هستند."
            : result.Error.Message;
        await InitializeAsync();
    }
}
